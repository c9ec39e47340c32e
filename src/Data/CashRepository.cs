/*
 * Records cash drawer movements in cash_moves and summarizes the drawer for the current local day.
 * Add stores one move and raises Changed. Today sums the moves by kind and adds the cash part of
 * today's uncanceled sales. TodayMoves lists the same day's moves, newest first. Both reads use
 * TodayRange, so they always cover the same period.
 */
using System;
using System.Collections.Generic;

namespace Talrivo.Desktop.Data
{
    /// <summary>
    /// Kasa defteri: zaman damgalı hareketler. Bakiye bir yerde tutulmaz,
    /// bugünkü hareketlerden ve nakit satışlardan hesaplanır.
    /// </summary>
    public static class CashRepository
    {
        /// <summary>
        /// Not raised when Add skips a zero amount.
        /// </summary>
        public static event Action Changed;

        /// <summary>Tutarı sıfır olan hareket, sayım ("count") dışında kaydedilmez.</summary>
        public static void Add(string kind, long amountKurus, string note)
        {
            // Example: kind "in" with amount 0 is dropped, but a "count" with 0 is stored, so a
            // zero count is still recorded.
            if (amountKurus == 0 && kind != CashKinds.Count) return;
            using var connection = Db.Open();
            Db.Exec(connection,
                "INSERT INTO cash_moves (kind, amountKurus, note, createdAt) VALUES ($k, $a, $n, $t)",
                ("$k", kind), ("$a", amountKurus), ("$n", note.Trim()), ("$t", Db.Now()));
            Changed?.Invoke();
        }

        public static CashDrawer Today()
        {
            var (from, to) = TodayRange();
            using var connection = Db.Open();
            var drawer = new CashDrawer();
            // Only the four listed kinds are summed; other kinds such as "count" appear in
            // TodayMoves but not in these totals. COALESCE turns an empty day into zeros.
            using (var command = Db.Command(connection,
                       @"SELECT
    COALESCE(SUM(CASE WHEN kind = 'open' THEN amountKurus ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN kind = 'in' THEN amountKurus ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN kind = 'out' THEN amountKurus ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN kind = 'collect' THEN amountKurus ELSE 0 END), 0)
FROM cash_moves WHERE createdAt >= $f AND createdAt < $t",
                       ("$f", from), ("$t", to)))
            using (var reader = command.ExecuteReader())
            {
                // An aggregate without GROUP BY returns exactly one row, so the result of Read is
                // not checked.
                reader.Read();
                drawer.OpenKurus = reader.GetInt64(0);
                drawer.InKurus = reader.GetInt64(1);
                drawer.OutKurus = reader.GetInt64(2);
                drawer.CollectKurus = reader.GetInt64(3);
            }
            // Split payments count only their non-card part. Example: total 15000 and card 10000
            // give 5000 kuruş of cash.
            using (var command = Db.Command(connection,
                       @"SELECT COALESCE(SUM(CASE paymentType WHEN 'PARCALI' THEN totalKurus - cardKurus ELSE totalKurus END), 0) FROM sales
WHERE canceled = 0 AND paymentType IN ('NAKIT', 'PARCALI') AND createdAt >= $f AND createdAt < $t",
                       ("$f", from), ("$t", to)))
            {
                drawer.CashSalesKurus = Convert.ToInt64(command.ExecuteScalar());
            }
            return drawer;
        }

        public static List<CashMove> TodayMoves()
        {
            var (from, to) = TodayRange();
            using var connection = Db.Open();
            using var command = Db.Command(connection,
                "SELECT id, kind, amountKurus, note, createdAt FROM cash_moves "
                + "WHERE createdAt >= $f AND createdAt < $t ORDER BY createdAt DESC",
                ("$f", from), ("$t", to));
            using var reader = command.ExecuteReader();
            var moves = new List<CashMove>();
            while (reader.Read())
            {
                moves.Add(new CashMove
                {
                    Id = reader.GetInt64(0),
                    Kind = reader.GetString(1),
                    AmountKurus = reader.GetInt64(2),
                    Note = reader.GetString(3),
                    CreatedAt = reader.GetInt64(4)
                });
            }
            return moves;
        }

        private static (long from, long to) TodayRange()
        {
            // Local midnight converted to UTC milliseconds, the same unit Db.Now stores. The range
            // is half-open, so a move at next midnight belongs to tomorrow.
            long from = new DateTimeOffset(DateTime.Today).ToUnixTimeMilliseconds();
            long to = new DateTimeOffset(DateTime.Today.AddDays(1)).ToUnixTimeMilliseconds();
            return (from, to);
        }
    }
}
