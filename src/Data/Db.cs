/*
 * Owns the local SQLite database file: where it lives, how each connection is opened and
 * configured, and how the schema is brought up to SchemaVersion. Initialize creates the folder and
 * runs Migrate once. Every repository gets its own connection from Open and runs statements
 * through Exec or Command, which bind named parameters. Now supplies the UTC millisecond
 * timestamps stored in createdAt and updatedAt columns.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Talrivo.Desktop.Data
{
    /// <summary>
    /// Yerel SQLite veritabanı: dosya yolu, bağlantı ve şema sürümü.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Read by every Open, so a change through UseFile affects later connections only.
        /// </summary>
        public static string FilePath { get; private set; } = DefaultPath;

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talrivo", "talrivo.db");

        internal static void UseFile(string path) => FilePath = path;

        public const int SchemaVersion = 6;

        public static void Initialize()
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            using var connection = Open();
            Migrate(connection);
        }

        /// <summary>
        /// Returns a new open connection on each call; the caller owns it and must dispose it.
        /// </summary>
        public static SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = FilePath
            }.ToString());
            connection.Open();
            // foreign_keys is a per-connection SQLite setting, so it is set on every open; without
            // it the ON DELETE CASCADE clauses do nothing. busy_timeout waits up to 5000 ms for a
            // lock before failing.
            Exec(connection, "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000; PRAGMA journal_mode = WAL;");
            return connection;
        }

        public static void Exec(SqliteConnection connection, string sql, params (string, object)[] args)
        {
            using var command = Command(connection, sql, args);
            command.ExecuteNonQuery();
        }

        public static SqliteCommand Command(SqliteConnection connection, string sql, params (string, object)[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args)
            {
                // A C# null is bound as DBNull, so it is stored as SQL NULL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        public static long Now()
        {
            // UTC milliseconds since the Unix epoch, the unit compared against in CashRepository's
            // day range.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private static void Migrate(SqliteConnection connection)
        {
            // A new database file reports 0, so every step below runs.
            using var version = Command(connection, "PRAGMA user_version;");
            int current = Convert.ToInt32(version.ExecuteScalar());
            // Example: a database at version 3 skips the first three steps and runs only steps 4,
            // 5 and 6.
            if (current >= SchemaVersion) return;

            // All steps share one transaction. If any step throws, the transaction is disposed
            // without Commit, the changes roll back and user_version keeps its old value, so the
            // next Initialize tries again.
            using var transaction = connection.BeginTransaction();
            if (current < 1)
            {
                // IF NOT EXISTS keeps this step harmless on a database that already has these
                // tables.
                Exec(connection, @"CREATE TABLE IF NOT EXISTS products (
    barcode TEXT PRIMARY KEY NOT NULL,
    name TEXT NOT NULL,
    priceKurus INTEGER NOT NULL,
    oldPriceKurus INTEGER NULL,
    stock INTEGER NOT NULL DEFAULT 0,
    unit TEXT NOT NULL DEFAULT 'adet',
    vatRate INTEGER NOT NULL DEFAULT 0,
    updatedAt INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_products_name ON products(name COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS ix_products_updated ON products(updatedAt);

CREATE TABLE IF NOT EXISTS product_barcodes (
    barcode TEXT PRIMARY KEY NOT NULL,
    productBarcode TEXT NOT NULL REFERENCES products(barcode) ON DELETE CASCADE ON UPDATE CASCADE
);

CREATE TABLE IF NOT EXISTS sales (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    createdAt INTEGER NOT NULL,
    totalKurus INTEGER NOT NULL,
    paymentType TEXT NOT NULL,
    paidKurus INTEGER NOT NULL,
    source TEXT NOT NULL DEFAULT 'pc',
    deviceName TEXT NULL,
    clientSaleId TEXT NULL UNIQUE,
    canceled INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_sales_created ON sales(createdAt);

CREATE TABLE IF NOT EXISTS sale_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    saleId INTEGER NOT NULL REFERENCES sales(id) ON DELETE CASCADE,
    barcode TEXT NOT NULL,
    name TEXT NOT NULL,
    unit TEXT NOT NULL DEFAULT 'adet',
    unitPriceKurus INTEGER NOT NULL,
    quantityMilli INTEGER NOT NULL,
    lineTotalKurus INTEGER NOT NULL,
    vatRate INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_sale_items_sale ON sale_items(saleId);

CREATE TABLE IF NOT EXISTS paired_phones (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    deviceId TEXT NOT NULL,
    name TEXT NOT NULL,
    tokenHash TEXT NOT NULL UNIQUE,
    createdAt INTEGER NOT NULL,
    lastSeenAt INTEGER NULL,
    revoked INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS label_templates (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    json TEXT NOT NULL,
    isDefault INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY NOT NULL,
    value TEXT NOT NULL
);");
            }
            if (current < 2)
            {
                // A database created at version 1 already has this column from the CREATE TABLE
                // above, so the ALTER fails and TryAlter ignores the error.
                TryAlter(connection, "ALTER TABLE sale_items ADD COLUMN vatRate INTEGER NOT NULL DEFAULT 0;");
            }
            if (current < 3)
            {
                TryAlter(connection, "ALTER TABLE products ADD COLUMN isFavorite INTEGER NOT NULL DEFAULT 0;");
                TryAlter(connection, "ALTER TABLE products ADD COLUMN favoriteGroup TEXT NOT NULL DEFAULT '';");
                TryAlter(connection, "ALTER TABLE products ADD COLUMN favoriteSort INTEGER NOT NULL DEFAULT 0;");
                TryAlter(connection, "ALTER TABLE sales ADD COLUMN customerId INTEGER NULL;");
                TryAlter(connection, "ALTER TABLE sales ADD COLUMN customerName TEXT NULL;");
                TryAlter(connection, "ALTER TABLE sales ADD COLUMN discountKurus INTEGER NOT NULL DEFAULT 0;");
                TryAlter(connection, "ALTER TABLE sales ADD COLUMN note TEXT NULL;");

                // Creates the customer, ledger and cash tables used by CustomerRepository and
                // CashRepository.
                Exec(connection, @"CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    phone TEXT NOT NULL DEFAULT '',
    note TEXT NOT NULL DEFAULT '',
    createdAt INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_customers_name ON customers(name COLLATE NOCASE);

CREATE TABLE IF NOT EXISTS customer_ledger (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customerId INTEGER NOT NULL REFERENCES customers(id) ON DELETE CASCADE,
    saleId INTEGER NULL,
    kind TEXT NOT NULL,
    amountKurus INTEGER NOT NULL,
    note TEXT NOT NULL DEFAULT '',
    createdAt INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_ledger_customer ON customer_ledger(customerId, createdAt);

CREATE TABLE IF NOT EXISTS cash_moves (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kind TEXT NOT NULL,
    amountKurus INTEGER NOT NULL,
    note TEXT NOT NULL DEFAULT '',
    createdAt INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_cash_created ON cash_moves(createdAt);");
            }
            if (current < 4)
            {
                TryAlter(connection, "ALTER TABLE products ADD COLUMN domestic INTEGER NULL;");
            }
            if (current < 5)
            {
                Exec(connection, @"CREATE TABLE IF NOT EXISTS product_images (
    barcode TEXT PRIMARY KEY NOT NULL,
    image BLOB NOT NULL,
    updatedAt INTEGER NOT NULL
);");
            }
            if (current < 6)
            {
                // cardKurus is what CashRepository subtracts from split sales to get their cash
                // part.
                TryAlter(connection, "ALTER TABLE sales ADD COLUMN cardKurus INTEGER NOT NULL DEFAULT 0;");
            }
            Exec(connection, $"PRAGMA user_version = {SchemaVersion};");
            transaction.Commit();
        }

        private static void TryAlter(SqliteConnection connection, string sql)
        {
            // Any SqliteException from the statement is ignored, and the migration step goes on to
            // its next statement.
            try { Exec(connection, sql); }
            catch (SqliteException) { /* sütun zaten var */ }
        }
    }
}
