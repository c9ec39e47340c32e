/*
 * Keeps one passphrase in a per-user file, encrypted with Windows DPAPI under the current user's
 * scope. Save creates the folder and overwrites the file, Load reverses it, and Clear deletes it.
 * Exists only checks that the file is there, so it can be true while Load still returns null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talrivo.Desktop.Services;

/// <summary>The cloud-backup passphrase, held in DPAPI under the signed-in Windows user.</summary>
public static class BackupSecrets
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talrivo", "backup.key");

    /// <summary>
    /// The same entropy bytes go to both Protect and Unprotect; a blob protected with any other
    /// entropy fails to unprotect, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Talrivo.Backup.v1");

    public static bool Exists => File.Exists(FilePath);

    public static void Save(string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plain = Encoding.UTF8.GetBytes(password);
        File.WriteAllBytes(FilePath,
            ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Null when nothing is stored or it was protected for another user.</summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            var pass = Encoding.UTF8.GetString(plain);
            // A decoded passphrase shorter than 6 characters counts as not stored, so callers such
            // as MaybeUploadAsync skip the upload.
            return pass.Length >= 6 ? pass : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { }
    }
}
