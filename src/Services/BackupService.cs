/*
 * Makes encrypted backups of the SQLite database and stages restores of them. CreateEncrypted
 * copies the database through SQLite's online backup API into a temporary file, and Encrypt wraps
 * those bytes. UploadAsync and MaybeUploadAsync send the encrypted image with its SHA-256 hash and
 * a JSON summary from CollectMetaJson, and record the upload time in AppSettings. A restore takes
 * two steps: StageRestore decrypts the image, checks its header and writes a .restore file, and
 * ApplyPendingRestore later moves that file into place before any connection opens the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.License;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.Services;

/// <summary>Encrypted database backups: a consistent online copy of the SQLite file, encrypted
/// with a passphrase (PBKDF2 + AES-CBC + HMAC-SHA256).</summary>
public static class BackupService
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("KBAK1");
    /// <summary>
    /// PBKDF2 round count used for every key derivation; images written with one count only decrypt
    /// with the same count.
    /// </summary>
    private const int Iterations = 120_000;

    /// <summary>Encrypted image of the live database. Runs off the UI thread in practice.</summary>
    public static byte[] CreateEncrypted(string password)
    {
        // A fresh GUID in the name keeps concurrent backups from colliding; the finally block
        // deletes the file even when the copy or encryption throws.
        var plain = Path.Combine(Path.GetTempPath(), $"talrivo-{Guid.NewGuid():N}.db");
        try
        {
            // The online backup API produces a consistent copy while sales keep coming.
            using (var src = Db.Open())
            {
                using var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = plain }.ToString());
                dst.Open();
                src.BackupDatabase(dst);
            }

            // Clearing the connection pools keeps a pooled connection from holding the temp file
            // open when it is read and then deleted. This clears every pool, not just this one.
            SqliteConnection.ClearAllPools();
            return Encrypt(File.ReadAllBytes(plain), password);
        }
        finally
        {
            TryDelete(plain);
        }
    }

    /// <summary>
    /// The whole encrypted image is built in memory, and any existing file at path is overwritten.
    /// </summary>
    public static void SaveToFile(string path, string password) => File.WriteAllBytes(path, CreateEncrypted(password));

    /// <summary>Uploads an encrypted image plus its non-secret summary.</summary>
    public static async Task<(bool Ok, string Message)> UploadAsync(string password, string kind = "manual")
    {
        // Both the copy with key derivation and the summary queries run on the thread pool, so the
        // awaiting caller is not blocked.
        var data = await Task.Run(() => CreateEncrypted(password));
        var meta = await Task.Run(CollectMetaJson);
        // The hash is taken over the encrypted bytes, not the plain database.
        var result = await TalrivoApi.UploadBackupAsync(data, Sha256Hex(data), kind, meta);
        // Only a successful upload moves the timestamp and clears the request flag. After a
        // failure, MaybeUploadAsync still sees the backup as due on its next call.
        if (result.Ok)
        {
            AppSettings.Current.LastCloudBackupAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            AppSettings.Current.Save();
            LicenseManager.ClearBackupRequest();
        }
        return result;
    }

    /// <summary>Uploads when a backup was requested, or when auto-backup is on and the last
    /// successful upload is over 20 hours old. Null when no passphrase is stored or nothing is due.</summary>
    public static async Task<(bool Ok, string Message)?> MaybeUploadAsync()
    {
        var password = BackupSecrets.Load();
        if (password == null) return null;

        var requested = LicenseManager.BackupRequested;
        // LastCloudBackupAt is in Unix seconds, and 20 * 3600 = 72000. An upload at 1000000
        // becomes due after 1072000. A stored 0 (never uploaded) makes it due at once.
        var due = requested
                  || (AppSettings.Current.BackupAuto
                      && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - AppSettings.Current.LastCloudBackupAt > 20 * 3600);
        if (!due) return null;

        var kind = requested ? "requested" : "auto";
        return await UploadAsync(password, kind);
    }

    /// <summary>Non-secret shop summary for the upload: counts and sizes only.</summary>
    public static string CollectMetaJson()
    {
        using var conn = Db.Open();
        long Scalar(string sql)
        {
            using var cmd = Db.Command(conn, sql);
            var value = cmd.ExecuteScalar();
            // MAX over an empty or all-canceled table yields NULL, which becomes 0 here.
            return value == null || value is DBNull ? 0 : Convert.ToInt64(value);
        }

        // Local midnight in Unix milliseconds, the unit createdAt is compared in. lastSale is
        // divided by 1000 below to report seconds.
        var startOfDay = new DateTimeOffset(DateTime.Today).ToUnixTimeMilliseconds();
        var lastSale = Scalar("SELECT MAX(createdAt) FROM sales WHERE canceled = 0");
        var meta = new JObject
        {
            ["products"] = Scalar("SELECT COUNT(*) FROM products"),
            ["sales"] = Scalar("SELECT COUNT(*) FROM sales WHERE canceled = 0"),
            ["customers"] = Scalar("SELECT COUNT(*) FROM customers"),
            ["salesToday"] = Scalar($"SELECT COUNT(*) FROM sales WHERE canceled = 0 AND createdAt >= {startOfDay}"),
            ["schema"] = Db.SchemaVersion,
            ["dbBytes"] = File.Exists(Db.FilePath) ? new FileInfo(Db.FilePath).Length : 0
        };
        // lastSaleAt is left out entirely when no non-canceled sale exists.
        if (lastSale > 0) meta["lastSaleAt"] = lastSale / 1000;
        return meta.ToString(Formatting.None);
    }

    /// <summary>Validates an entry and stages it next to the database with a .restore suffix;
    /// ApplyPendingRestore swaps it in on the next launch, before the database opens, and keeps
    /// the previous file aside.</summary>
    public static void StageRestore(byte[] encrypted, string password)
    {
        var plain = Decrypt(encrypted, password);
        // A valid SQLite file starts with the 16-byte header "SQLite format 3" plus a NUL, so the
        // first 15 bytes must match before anything is written.
        if (plain.Length < 16 || Encoding.ASCII.GetString(plain, 0, 15) != "SQLite format 3")
            throw new InvalidDataException("Yedek dosyası geçerli bir veritabanı değil.");
        // An earlier staged restore is overwritten, so only the latest staged image is applied.
        File.WriteAllBytes(Db.FilePath + ".restore", plain);
    }

    /// <summary>Must run before anything opens the database. The sidecar files go too: stale -wal
    /// pages would be replayed on top of the restored image.</summary>
    public static void ApplyPendingRestore()
    {
        var pending = Db.FilePath + ".restore";
        if (!File.Exists(pending)) return;
        // The main file and both sidecars are each copied to a .before-restore file (replacing any
        // older one) and then deleted. The target must be gone before File.Move, which does not
        // overwrite.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var current = Db.FilePath + suffix;
            if (File.Exists(current)) File.Copy(current, current + ".before-restore", overwrite: true);
            TryDelete(current);
        }
        File.Move(pending, Db.FilePath);
    }

    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // Gives 64 lowercase hex characters with the dashes from BitConverter removed.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // --- Crypto --------------------------------------------------------------

    private static byte[] Encrypt(byte[] plain, string password)
    {
        // A new random salt per image means each backup gets different keys, even with the same
        // passphrase.
        var salt = Random(16);
        var (encKey, macKey) = Keys(password, salt);

        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        byte[] cipher;
        using (var encryptor = aes.CreateEncryptor())
            cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

        // Layout: magic, 16-byte salt, 16-byte IV, ciphertext, then a 32-byte HMAC over everything
        // before it. A 1000-byte database pads to 1008 cipher bytes, giving 5 + 16 + 16 + 1008 +
        // 32 = 1077 bytes.
        using var body = new MemoryStream();
        body.Write(Magic, 0, Magic.Length);
        body.Write(salt, 0, salt.Length);
        body.Write(aes.IV, 0, aes.IV.Length);
        body.Write(cipher, 0, cipher.Length);

        using var hmac = new HMACSHA256(macKey);
        var tag = hmac.ComputeHash(body.ToArray());
        body.Write(tag, 0, tag.Length);
        return body.ToArray();
    }

    private static byte[] Decrypt(byte[] data, string password)
    {
        const int saltLen = 16, ivLen = 16, tagLen = 32;
        // The 5-byte magic plus salt, IV and tag makes 69 bytes the least any valid image can
        // have.
        if (data.Length < Magic.Length + saltLen + ivLen + tagLen ||
            !data.Take(Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Bu bir Talrivo yedeği değil.");

        var salt = data.Skip(Magic.Length).Take(saltLen).ToArray();
        var iv = data.Skip(Magic.Length + saltLen).Take(ivLen).ToArray();
        var cipherOffset = Magic.Length + saltLen + ivLen;
        // The ciphertext is whatever lies between the IV and the final 32-byte tag.
        var cipherLen = data.Length - tagLen - cipherOffset;

        var (encKey, macKey) = Keys(password, salt);

        using (var hmac = new HMACSHA256(macKey))
        {
            // The tag is checked before decrypting, so a wrong passphrase or any altered byte
            // gives this error instead of a padding failure.
            var expected = hmac.ComputeHash(data, 0, cipherOffset + cipherLen);
            var given = data.Skip(cipherOffset + cipherLen).ToArray();
            if (!FixedTimeEquals(expected, given))
                throw new CryptographicException("Yedek şifresi yanlış veya dosya bozuk.");
        }

        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(data, cipherOffset, cipherLen);
    }

    private static (byte[] Enc, byte[] Mac) Keys(string password, byte[] salt)
    {
        using var pbkdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        // 64 derived bytes are split: the first 32 become the AES-256 key and the last 32 the HMAC
        // key.
        var both = pbkdf.GetBytes(64);
        return (both.Take(32).ToArray(), both.Skip(32).ToArray());
    }

    private static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        // OR-ing every XOR difference makes the loop visit all bytes, however early a mismatch
        // occurs.
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    private static byte[] Random(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    private static void TryDelete(string path)
    {
        // A missing file is a no-op; only IOException is swallowed, and other exceptions
        // propagate.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }
}
