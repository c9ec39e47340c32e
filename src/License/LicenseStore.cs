/*
 * Persists the license envelope as JSON encrypted with Windows DPAPI, using the current user's
 * scope plus a fixed entropy, in a single file under LocalApplicationData. Load returns null
 * instead of throwing when the file is absent, cannot be decrypted or cannot be read, so callers
 * treat all of those cases as having no license. Save overwrites the whole file and Clear deletes
 * it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Talrivo.Desktop.License {
    /// <summary>Sunucudan alınan, bu cihaza bağlı lisans zarfı. LastServerTime saatin geri alınmasına karşı diskte tutulur.</summary>
    [DataContract]
    public sealed class StoredLicense {
        [DataMember(Name = "token")]
        public string Token { get; set; } = "";

        [DataMember(Name = "lastServerTime")]
        public long LastServerTime { get; set; }

        [DataMember(Name = "lastHeartbeat")]
        public long LastHeartbeat { get; set; }

        [DataMember(Name = "market")]
        public MarketProfile? Market { get; set; }
    }

    /// <summary>Lisans zarfı kullanıcı hesabına Windows DPAPI ile bağlanır. Bozulmuş/taşınmış dosya sessizce geçersiz sayılır.</summary>
    public static class LicenseStore {
        /// <summary>
        /// Protect and Unprotect must get the same entropy. Changing it makes every existing file
        /// fail to decrypt, and Load then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Talrivo.License.v1");

        private static string FilePath {
            get {
                string folder = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);

                return Path.Combine(folder, "Talrivo", "license.dat");
            }
        }

        public static StoredLicense? Load() {
            try {
                if (!File.Exists(FilePath)) {
                    return null;
                }

                byte[] protectedBytes = File.ReadAllBytes(FilePath);
                // Throws CryptographicException for a file written by another Windows user or on
                // another machine, or one with altered bytes; the exception is caught below.
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Json.Parse<StoredLicense>(Encoding.UTF8.GetString(bytes));
            } catch (CryptographicException) {
                return null;
            } catch (IOException) {
                return null;
            }
        }

        public static void Save(StoredLicense license) {
            // Creates the Talrivo folder under LocalApplicationData on first save, because
            // WriteAllBytes does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(license));
            byte[] protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, protectedBytes);
        }

        public static void Clear() {
            if (File.Exists(FilePath)) {
                File.Delete(FilePath);
            }
        }
    }
}
