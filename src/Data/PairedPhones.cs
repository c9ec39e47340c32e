/*
 * Issues pairing tokens for phones and later identifies a phone by the token it presents, matching
 * on a SHA-256 hash stored in paired_phones. Pair writes its revoke and its insert inside one
 * transaction and hands the plain token back only to its caller. FindByToken and All see only rows
 * with revoked = 0, while Touch and Revoke update a row by id. The public methods each open their
 * own connection, and Pair, Touch and Revoke raise Changed after writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Talrivo.Desktop.Data;

public sealed class PairedPhone {
    public long Id { get; set; }
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public long CreatedAt { get; set; }
    public long? LastSeenAt { get; set; }
    public bool Revoked { get; set; }
}

// Yeni eşleme aynı cihazın eski token'ını geçersiz kılar.
// Token'ın kendisi DB'ye hiç yazılmaz, yalnız hash'i.
public static class PairedPhoneRepository {
    public static event Action? Changed;

    public static string Pair(string deviceId, string name) {
        // 32 random bytes encode to a 44-character Base64 string, and the plain value leaves only
        // through the return.
        var token = Convert.ToBase64String(RandomBytes(32));
        using var conn = Db.Open();
        // If anything throws before Commit, disposing the transaction rolls back both the revoke
        // and the insert.
        using var tx = conn.BeginTransaction();
        Db.Exec(conn, "UPDATE paired_phones SET revoked = 1 WHERE deviceId = $d", ("$d", deviceId));
        Db.Exec(conn,
            "INSERT INTO paired_phones (deviceId, name, tokenHash, createdAt, lastSeenAt) VALUES ($d, $n, $h, $t, $t)",
            ("$d", deviceId), ("$n", name), ("$h", Hash(token)), ("$t", Db.Now()));
        tx.Commit();
        Changed?.Invoke();
        return token;
    }

    /// <summary>
    /// Hashing the presented token the same way Pair does makes the lookup an equality match, so
    /// unknown or revoked tokens give null.
    /// </summary>
    public static PairedPhone? FindByToken(string token) {
        using var conn = Db.Open();
        using var cmd = Db.Command(conn,
            "SELECT id, deviceId, name, createdAt, lastSeenAt, revoked FROM paired_phones WHERE tokenHash = $h AND revoked = 0",
            ("$h", Hash(token)));
        return Read(cmd).FirstOrDefault();
    }

    public static void Touch(long id, string name) {
        using var conn = Db.Open();
        Db.Exec(conn, "UPDATE paired_phones SET lastSeenAt = $t, name = $n WHERE id = $id",
            ("$t", Db.Now()), ("$n", name), ("$id", id));
        Changed?.Invoke();
    }

    /// <summary>
    /// Phones with the newest activity come first, and in SQLite NULL lastSeenAt values sort last
    /// under DESC.
    /// </summary>
    public static List<PairedPhone> All() {
        using var conn = Db.Open();
        using var cmd = Db.Command(conn,
            "SELECT id, deviceId, name, createdAt, lastSeenAt, revoked FROM paired_phones WHERE revoked = 0 ORDER BY lastSeenAt DESC");
        return Read(cmd);
    }

    public static void Revoke(long id) {
        using var conn = Db.Open();
        Db.Exec(conn, "UPDATE paired_phones SET revoked = 1 WHERE id = $id", ("$id", id));
        Changed?.Invoke();
    }

    /// <summary>
    /// Column positions must match the SELECT lists used by FindByToken and All.
    /// </summary>
    private static List<PairedPhone> Read(SqliteCommand cmd) {
        using var reader = cmd.ExecuteReader();
        var phones = new List<PairedPhone>();
        while (reader.Read()) {
            phones.Add(new PairedPhone {
                Id = reader.GetInt64(0),
                DeviceId = reader.GetString(1),
                Name = reader.GetString(2),
                CreatedAt = reader.GetInt64(3),
                LastSeenAt = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                Revoked = reader.GetInt32(5) != 0,
            });
        }
        return phones;
    }

    private static string Hash(string token) {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token)));
    }

    private static byte[] RandomBytes(int count) {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }
}
