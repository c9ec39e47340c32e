using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Talrivo.Desktop.Data;

/// <summary>
/// Kayıtlı satışlar: okuma, özet, iptal ve iade takibi. Satışı yazan SaleService'tir. İadeler
/// eksi tutarlı satış olarak durur ve notlarında asıl fişin kimliğini taşır.
/// </summary>
public static class SaleRepository
{
    private const string Columns =
        "id, createdAt, totalKurus, paymentType, paidKurus, source, deviceName, clientSaleId, canceled, customerId, customerName, discountKurus, note, cardKurus";

    /// <summary>Raised on the thread that changed the sales, which may be a hub thread.</summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    public static SaleRecord? Get(long id)
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, $"SELECT {Columns} FROM sales WHERE id = $id", ("$id", id));
        var sale = ReadAll(cmd).FirstOrDefault();
        if (sale != null) sale.Items = Items(c, id);
        return sale;
    }

    public static SaleRecord? Last()
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, "SELECT MAX(id) FROM sales");
        return cmd.ExecuteScalar() is long id ? Get(id) : null;
    }

    /// <summary>Sales from fromMs up to, not including, toMs, newest first; cancelled ones included.</summary>
    public static IEnumerable<SaleRecord> Between(long fromMs, long toMs)
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c,
            $"SELECT {Columns} FROM sales WHERE createdAt >= $f AND createdAt < $t ORDER BY createdAt DESC, id DESC",
            ("$f", fromMs), ("$t", toMs));
        return ReadAll(cmd);
    }

    /// <summary>
    /// Cancelled sales are left out. Returns are negative sales, so they lower the net turnover
    /// and their payment type's part; ReturnKurus is their (negative) sum. A split sale counts its
    /// card part as card and the rest as cash.
    /// </summary>
    public static DaySummary Summary(long fromMs, long toMs)
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, @"SELECT
    COUNT(CASE WHEN totalKurus >= 0 THEN 1 END),
    COALESCE(SUM(totalKurus), 0),
    COALESCE(SUM(CASE paymentType WHEN 'NAKIT' THEN totalKurus WHEN 'PARCALI' THEN totalKurus - cardKurus ELSE 0 END), 0),
    COALESCE(SUM(CASE paymentType WHEN 'KART' THEN totalKurus WHEN 'PARCALI' THEN cardKurus ELSE 0 END), 0),
    COALESCE(SUM(CASE paymentType WHEN 'VERESIYE' THEN totalKurus ELSE 0 END), 0),
    COALESCE(SUM(discountKurus), 0),
    COALESCE(SUM(CASE WHEN totalKurus < 0 THEN totalKurus ELSE 0 END), 0),
    COUNT(CASE WHEN totalKurus < 0 THEN 1 END)
FROM sales WHERE canceled = 0 AND createdAt >= $f AND createdAt < $t",
            ("$f", fromMs), ("$t", toMs));
        using var r = cmd.ExecuteReader();
        r.Read();
        return new DaySummary
        {
            Count = r.GetInt32(0),
            TotalKurus = r.GetInt64(1),
            CashKurus = r.GetInt64(2),
            CardKurus = r.GetInt64(3),
            CreditKurus = r.GetInt64(4),
            DiscountKurus = r.GetInt64(5),
            ReturnKurus = r.GetInt64(6),
            ReturnCount = r.GetInt32(7),
        };
    }

    /// <summary>Best sellers by turnover, returns netted out.</summary>
    public static IEnumerable<TopItem> TopItems(long fromMs, long toMs, int limit)
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, @"SELECT si.name, SUM(si.quantityMilli), SUM(si.lineTotalKurus)
FROM sale_items si INNER JOIN sales s ON s.id = si.saleId
WHERE s.canceled = 0 AND s.createdAt >= $f AND s.createdAt < $t
GROUP BY si.barcode, si.name
ORDER BY SUM(si.lineTotalKurus) DESC
LIMIT $l", ("$f", fromMs), ("$t", toMs), ("$l", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<TopItem>();
        while (r.Read())
            list.Add(new TopItem { Name = r.GetString(0), Quantity = r.GetInt64(1) / 1000.0, TotalKurus = r.GetInt64(2) });
        return list;
    }

    public static IEnumerable<SaleLine> Items(long saleId)
    {
        using var c = Db.Open();
        return Items(c, saleId);
    }

    /// <summary>Marks the sale cancelled, puts its stock back and deletes the debt it wrote.
    /// A sale already cancelled is left alone.</summary>
    public static void Cancel(long saleId)
    {
        using (var c = Db.Open())
        using (var tx = c.BeginTransaction())
        {
            using (var cmd = Db.Command(c, "UPDATE sales SET canceled = 1 WHERE id = $id AND canceled = 0", ("$id", saleId)))
            {
                if (cmd.ExecuteNonQuery() == 0) return;
            }
            foreach (var line in Items(c, saleId))
                ProductRepository.AdjustStock(c, line.Barcode, StockUnits(line.QuantityMilli));
            Db.Exec(c, "DELETE FROM customer_ledger WHERE saleId = $id", ("$id", saleId));
            tx.Commit();
        }
        Changed?.Invoke();
        ProductRepository.RaiseChanged();
        CustomerRepository.RaiseChanged();
    }

    /// <summary>Milli-units already returned from the sale, keyed by barcode + "\n" + name.</summary>
    public static IReadOnlyDictionary<string, int> ReturnedQuantities(long saleId)
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, @"SELECT si.barcode, si.name, -SUM(si.quantityMilli)
FROM sale_items si INNER JOIN sales s ON s.id = si.saleId
WHERE s.note = $note AND s.canceled = 0
GROUP BY si.barcode, si.name", ("$note", SaleNotes.Return(saleId)));
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, int>();
        while (r.Read()) result[r.GetString(0) + "\n" + r.GetString(1)] = r.GetInt32(2);
        return result;
    }

    /// <summary>What earlier returns of the sale gave back to the card (positive).</summary>
    public static long CardRefunded(long saleId)
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, "SELECT COALESCE(-SUM(cardKurus), 0) FROM sales WHERE note = $note AND canceled = 0",
            ("$note", SaleNotes.Return(saleId)));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>Stock is kept in whole units: 2000 milli is 2 pieces, 750 g rounds to 1.</summary>
    internal static int StockUnits(int quantityMilli) =>
        (int)Math.Round(quantityMilli / 1000m, MidpointRounding.AwayFromZero);

    private static List<SaleLine> Items(SqliteConnection c, long saleId)
    {
        using var cmd = Db.Command(c,
            "SELECT barcode, name, unit, unitPriceKurus, quantityMilli, lineTotalKurus, vatRate FROM sale_items WHERE saleId = $s ORDER BY id",
            ("$s", saleId));
        using var r = cmd.ExecuteReader();
        var list = new List<SaleLine>();
        while (r.Read()) list.Add(new SaleLine
        {
            Barcode = r.GetString(0),
            Name = r.GetString(1),
            Unit = r.GetString(2),
            UnitPriceKurus = r.GetInt64(3),
            QuantityMilli = r.GetInt32(4),
            LineTotalKurus = r.GetInt64(5),
            VatRate = r.GetInt32(6),
        });
        return list;
    }

    private static List<SaleRecord> ReadAll(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var list = new List<SaleRecord>();
        while (r.Read()) list.Add(new SaleRecord
        {
            Id = r.GetInt64(0),
            CreatedAt = r.GetInt64(1),
            TotalKurus = r.GetInt64(2),
            PaymentType = r.GetString(3),
            PaidKurus = r.GetInt64(4),
            Source = r.GetString(5),
            DeviceName = r.IsDBNull(6) ? null : r.GetString(6),
            ClientSaleId = r.IsDBNull(7) ? null : r.GetString(7),
            Canceled = r.GetInt32(8) != 0,
            CustomerId = r.IsDBNull(9) ? null : r.GetInt64(9),
            CustomerName = r.IsDBNull(10) ? null : r.GetString(10),
            DiscountKurus = r.GetInt64(11),
            Note = r.IsDBNull(12) ? null : r.GetString(12),
            CardKurus = r.GetInt64(13),
        });
        return list;
    }
}
