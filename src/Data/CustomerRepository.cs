/*
 * Keeps the customer list and each customer's ledger of debts and payments. A balance is never
 * stored: every read that returns a Customer sums that customer's customer_ledger rows in a
 * subquery, and TotalBalance sums all of them. Writes go through Save, Delete, AddPayment and
 * AddDebt, which raise Changed. AddLedger writes on a caller-supplied connection and raises
 * nothing, so such callers use RaiseChanged. A cash payment also adds a "collect" move through
 * CashRepository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Talrivo.Desktop.Data
{
    /// <summary>
    /// Müşteri rehberi + cari defter. Bakiye burada <em>yaşamaz</em>: hesap özeti
    /// <c>customer_ledger</c> üzerinden türetilir.
    /// Para birimi: TL, tam sayı kuruş.
    /// </summary>
    public static class CustomerRepository
    {
        public static event Action Changed;

        /// <summary>
        /// Needed after writing ledger rows through AddLedger, which does not raise Changed itself.
        /// </summary>
        public static void RaiseChanged()
        {
            Changed?.Invoke();
        }

        public static List<Customer> Search(string query)
        {
            using var connection = Db.Open();
            // A null or blank query returns every customer.
            string q = (query ?? "").Trim();
            // The search matches q anywhere in the name or phone. A % or _ typed by the user acts
            // as a LIKE wildcard. Both branches select the same six columns in the order ReadAll
            // expects.
            using var command = q.Length == 0
                ? Db.Command(connection, @"SELECT c.id, c.name, c.phone, c.note, c.createdAt, COALESCE((SELECT SUM(amountKurus) FROM customer_ledger WHERE customerId = c.id), 0)
FROM customers c ORDER BY c.name COLLATE NOCASE")
                : Db.Command(connection, @"SELECT c.id, c.name, c.phone, c.note, c.createdAt, COALESCE((SELECT SUM(amountKurus) FROM customer_ledger WHERE customerId = c.id), 0)
FROM customers c
WHERE c.name LIKE $like OR c.phone LIKE $like
ORDER BY c.name COLLATE NOCASE", ("$like", "%" + q + "%"));
            return ReadAll(command);
        }

        public static Customer Get(long id)
        {
            using var connection = Db.Open();
            using var command = Db.Command(connection, @"SELECT c.id, c.name, c.phone, c.note, c.createdAt, COALESCE((SELECT SUM(amountKurus) FROM customer_ledger WHERE customerId = c.id), 0)
FROM customers c WHERE c.id = $id", ("$id", id));
            // Returns null when no customer has this id.
            return ReadAll(command).FirstOrDefault();
        }

        public static Customer Save(Customer customer)
        {
            using var connection = Db.Open();
            // An Id of 0 marks a new customer.
            if (customer.Id == 0)
            {
                // A CreatedAt already set by the caller is kept; only 0 is replaced with the
                // current time.
                customer.CreatedAt = customer.CreatedAt == 0 ? Db.Now() : customer.CreatedAt;
                Db.Exec(connection,
                    "INSERT INTO customers (name, phone, note, createdAt) VALUES ($n, $p, $note, $t)",
                    ("$n", customer.Name.Trim()), ("$p", customer.Phone.Trim()),
                    ("$note", customer.Note.Trim()), ("$t", customer.CreatedAt));
                // last_insert_rowid is per connection, so it has to run on this connection right
                // after the insert.
                using var command = Db.Command(connection, "SELECT last_insert_rowid()");
                customer.Id = Convert.ToInt64(command.ExecuteScalar());
            }
            else
            {
                // An update leaves createdAt as it is.
                Db.Exec(connection,
                    "UPDATE customers SET name = $n, phone = $p, note = $note WHERE id = $id",
                    ("$n", customer.Name.Trim()), ("$p", customer.Phone.Trim()),
                    ("$note", customer.Note.Trim()), ("$id", customer.Id));
            }
            Changed?.Invoke();
            return customer;
        }

        /// <summary>Hareket defteri CASCADE ile birlikte silinir.</summary>
        public static void Delete(long id)
        {
            // The ledger cascade relies on foreign_keys being turned on, which Db.Open does for
            // every connection.
            using var connection = Db.Open();
            Db.Exec(connection, "DELETE FROM customers WHERE id = $id", ("$id", id));
            Changed?.Invoke();
        }

        /// <summary>
        /// Tahsilat: defterden düşülür. <c>cash=true</c> ise tutar kasaya "collect"
        /// hareketi olarak da girer; <c>cash=false</c> kasaya dokunmaz.
        /// </summary>
        public static void AddPayment(Customer customer, long amountKurus, bool cash, string note)
        {
            // Zero or negative amounts are ignored without any error.
            if (amountKurus <= 0) return;
            using (var connection = Db.Open())
            {
                // Payments are stored as negative amounts, so they lower the summed balance. An
                // empty note is replaced with a default text that depends on the cash flag.
                AddLedger(connection, customer.Id, null, "payment", -amountKurus,
                    note.Length > 0 ? note : (cash ? "Tahsilat (nakit)" : "Tahsilat (kart)"));
            }
            // Written on a separate connection after the ledger row's connection is closed;
            // CashRepository.Changed fires as well.
            if (cash) CashRepository.Add(CashKinds.Collect, amountKurus, "Veresiye: " + customer.Name);
            Changed?.Invoke();
        }

        /// <summary>Müşteriye elle borç ekler.</summary>
        public static void AddDebt(long customerId, long amountKurus, string note)
        {
            // Stored as a positive amount; zero or negative amounts are ignored.
            if (amountKurus <= 0) return;
            using (var connection = Db.Open())
            {
                AddLedger(connection, customerId, null, "debt", amountKurus,
                    note.Length > 0 ? note : "Borç eklendi");
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Positive means customers owe in total. Example: one debt of 5000 and one payment of 2000
        /// give 3000.
        /// </summary>
        public static long TotalBalance()
        {
            using var connection = Db.Open();
            using var command = Db.Command(connection, "SELECT COALESCE(SUM(amountKurus), 0) FROM customer_ledger");
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Verilen bağlantı üzerinden defter kaydı atar. +borç / -ödeme.
        /// </summary>
        public static void AddLedger(SqliteConnection c, long customerId, long? saleId, string kind,
            long amountKurus, string note)
        {
            // Uses the caller's connection, so the row can be written together with that caller's
            // other statements. A null saleId is stored as NULL.
            Db.Exec(c,
                @"INSERT INTO customer_ledger (customerId, saleId, kind, amountKurus, note, createdAt)
VALUES ($c, $s, $k, $a, $n, $t)",
                ("$c", customerId), ("$s", saleId), ("$k", kind),
                ("$a", amountKurus), ("$n", note), ("$t", Db.Now()));
        }

        public static List<LedgerEntry> Ledger(long customerId, int limit = 80)
        {
            using var connection = Db.Open();
            // Newest first; id DESC orders entries that share the same millisecond. At most limit
            // rows are returned, 80 by default.
            using var command = Db.Command(connection,
                @"SELECT id, customerId, saleId, kind, amountKurus, note, createdAt
FROM customer_ledger WHERE customerId = $c ORDER BY createdAt DESC, id DESC LIMIT $l",
                ("$c", customerId), ("$l", limit));
            using var reader = command.ExecuteReader();
            var entries = new List<LedgerEntry>();
            while (reader.Read())
            {
                entries.Add(new LedgerEntry
                {
                    Id = reader.GetInt64(0), CustomerId = reader.GetInt64(1),
                    SaleId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    Kind = reader.GetString(3), AmountKurus = reader.GetInt64(4),
                    Note = reader.GetString(5), CreatedAt = reader.GetInt64(6)
                });
            }
            return entries;
        }

        /// <summary>
        /// Expects the column order id, name, phone, note, createdAt, balance, as every customer
        /// query here selects it.
        /// </summary>
        private static List<Customer> ReadAll(SqliteCommand cmd)
        {
            using var reader = cmd.ExecuteReader();
            var list = new List<Customer>();
            while (reader.Read())
            {
                list.Add(new Customer
                {
                    Id = reader.GetInt64(0), Name = reader.GetString(1), Phone = reader.GetString(2),
                    Note = reader.GetString(3), CreatedAt = reader.GetInt64(4),
                    BalanceKurus = reader.GetInt64(5)
                });
            }
            return list;
        }
    }
}
