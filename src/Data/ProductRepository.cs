/*
 * Reads and writes products in SQLite, together with alias barcodes in product_barcodes and image
 * rows in product_images. Each public method opens its own connection through Db.Open. AdjustStock
 * is the exception: it runs on the caller's connection. Every product query selects the same
 * column list, and ReadAll maps those columns by position into Product objects. Saves, deletes and
 * favorite changes raise the static Changed event when they finish. AdjustStock does not raise it,
 * so callers can raise it through RaiseChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Talrivo.Desktop.Data;

public static class ProductRepository
{
    /// <summary>
    /// Order matters: ReadAll reads columns by index 0–10, Save binds its VALUES in this order, and
    /// Frequent repeats the same list with a p. prefix, so a new column must be added in all four
    /// places.
    /// </summary>
    private const string Columns =
        "barcode, name, priceKurus, oldPriceKurus, stock, unit, vatRate, updatedAt, isFavorite, favoriteSort, domestic";

    /// <summary>
    /// Raised synchronously on whichever thread performed the write.
    /// </summary>
    public static event Action? Changed;

    public static List<Product> Search(string query, int limit = 2000)
    {
        using var c = Db.Open();
        var q = (query ?? "").Trim();
        // An empty or null query lists the first limit products by name. Otherwise it is a
        // substring match on the main barcode, the name or any alias. For example, "123" matches
        // alias "4001234" and returns the product that owns it.
        using var cmd = q.Length == 0
            ? Db.Command(c, $"SELECT {Columns} FROM products ORDER BY name COLLATE NOCASE LIMIT $limit", ("$limit", limit))
            : Db.Command(c,
                $@"SELECT {Columns} FROM products
WHERE barcode LIKE $like OR name LIKE $like
   OR barcode IN (SELECT productBarcode FROM product_barcodes WHERE barcode LIKE $like)
ORDER BY name COLLATE NOCASE LIMIT $limit",
                ("$like", "%" + q + "%"), ("$limit", limit));
        return ReadAll(cmd);
    }

    public static int Count()
    {
        using var c = Db.Open();
        using var cmd = Db.Command(c, "SELECT COUNT(*) FROM products");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static Product? Find(string barcode)
    {
        using var c = Db.Open();
        // The first SELECT matches a main barcode. The UNION branch resolves an alias to its
        // owner's row, and LIMIT 1 keeps a single row.
        using var cmd = Db.Command(c,
            $@"SELECT {Columns} FROM products WHERE barcode = $b
UNION ALL
SELECT {Columns} FROM products WHERE barcode = (SELECT productBarcode FROM product_barcodes WHERE barcode = $b)
LIMIT 1", ("$b", barcode));
        var p = ReadAll(cmd).FirstOrDefault();
        // Only Find loads aliases. Save rewrites the alias rows from this list, so a product
        // should be loaded this way before being saved back, as UpsertFromPhone does.
        if (p != null) p.ExtraBarcodes = ExtraBarcodes(c, p.Barcode);
        return p;
    }

    // Aktarma sonrası yalnızca değişen kayıtları çekmek için (küçük payload)
    public static List<Product> ChangedSince(long sinceMs, int limit = 20000)
    {
        using var c = Db.Open();
        // The strict greater-than skips rows stamped exactly at sinceMs, and rows come back oldest
        // first.
        using var cmd = Db.Command(c,
            $"SELECT {Columns} FROM products WHERE updatedAt > $since ORDER BY updatedAt LIMIT $limit",
            ("$since", sinceMs), ("$limit", limit));
        return ReadAll(cmd);
    }

    public static void Save(Product product, string? originalBarcode = null)
    {
        // The timestamp is written onto the caller's object, so after the call it matches the
        // stored row.
        product.UpdatedAt = Db.Now();
        using var c = Db.Open();
        // Rename, upsert and alias rewrite share one transaction; if any step throws, the
        // transaction is disposed uncommitted and nothing is kept.
        using var tx = c.BeginTransaction();

        // Barkod değişmişse
        bool renamed = !string.IsNullOrEmpty(originalBarcode) && originalBarcode != product.Barcode;
        if (renamed)
        {
            // The row is moved to the new key first, so the upsert below updates it instead of
            // inserting a second product. OR REPLACE lets image rows already under the new barcode
            // be overwritten instead of failing.
            Db.Exec(c, "UPDATE products SET barcode = $new WHERE barcode = $old",
                ("$new", product.Barcode), ("$old", originalBarcode!));
            Db.Exec(c, "UPDATE OR REPLACE product_images SET barcode = $new WHERE barcode = $old",
                ("$new", product.Barcode), ("$old", originalBarcode!));
        }

        // Appends at the end: existing sorts 1, 2 and 5 give 6.
        if (product.IsFavorite && product.FavoriteSort <= 0)
            product.FavoriteSort = NextFavoriteSort(c);

        // Upsert keyed on barcode. Domestic is stored as a three-state value: NULL, 1 or 0.
        Db.Exec(c, $@"INSERT INTO products ({Columns})
VALUES ($b, $n, $p, $op, $s, $u, $v, $t, $fav, $fs, $dom)
ON CONFLICT(barcode) DO UPDATE SET name = $n, priceKurus = $p, oldPriceKurus = $op, stock = $s, unit = $u, vatRate = $v, updatedAt = $t,
    isFavorite = $fav, favoriteSort = $fs, domestic = $dom",
            ("$b", product.Barcode), ("$n", product.Name), ("$p", product.PriceKurus),
            ("$op", product.OldPriceKurus),
            ("$s", product.Stock), ("$u", product.Unit), ("$v", product.VatRate), ("$t", product.UpdatedAt),
            ("$fav", product.IsFavorite ? 1 : 0), ("$fs", product.FavoriteSort),
            ("$dom", product.Domestic is null ? null : (product.Domestic.Value ? 1 : 0)));

        Db.Exec(c, "DELETE FROM product_barcodes WHERE productBarcode = $b", ("$b", product.Barcode));
        // Aliases are replaced wholesale. They are trimmed, blanks and the main barcode are
        // dropped, and duplicates are removed, so " 111 ", "111" and "" store one row, "111".
        foreach (var extra in product.ExtraBarcodes
                     .Select(x => x.Trim())
                     .Where(x => x.Length > 0 && x != product.Barcode).Distinct())
            Db.Exec(c, "INSERT OR REPLACE INTO product_barcodes (barcode, productBarcode) VALUES ($e, $b)",
                ("$e", extra), ("$b", product.Barcode));
        tx.Commit();

        // The image cache is cleared only after commit, so a failed rename leaves it untouched.
        if (renamed) ProductImages.Forget(originalBarcode!, product.Barcode);
        Changed?.Invoke();
    }

    public static void UpsertFromPhone(string barcode, string name, long priceKurus, int stock, string unit)
    {
        var existing = Find(barcode);
        // If barcode is an alias, Find returns the owner, so the owner is updated under its main
        // barcode.
        var p = existing ?? new Product { Barcode = barcode };
        p.Name = name; p.PriceKurus = priceKurus; p.Stock = stock;
        // Any unit other than these two keeps the existing unit, or the Product default for a new
        // product.
        if (unit == "adet" || unit == "kg") p.Unit = unit;
        Save(p);
    }

    public static void Delete(string barcode)
    {
        using var c = Db.Open();
        // The two deletes run without a transaction.
        Db.Exec(c, "DELETE FROM products WHERE barcode = $b", ("$b", barcode));
        Db.Exec(c, "DELETE FROM product_images WHERE barcode = $b", ("$b", barcode));
        ProductImages.Forget(barcode);
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs on the caller's connection so it can join their transaction. A negative delta lowers
    /// stock, and the new updatedAt makes ChangedSince pick the row up.
    /// </summary>
    public static void AdjustStock(SqliteConnection c, string barcode, int delta)
        => Db.Exec(c, "UPDATE products SET stock = stock + $d, updatedAt = $t WHERE barcode = $b",
            ("$d", delta), ("$t", Db.Now()), ("$b", barcode));

    // ---- Favoriler ----

    public static List<Product> Favorites()
    {
        using var c = Db.Open();
        // Equal favoriteSort values fall back to name order.
        using var cmd = Db.Command(c,
            $"SELECT {Columns} FROM products WHERE isFavorite = 1 ORDER BY favoriteSort, name COLLATE NOCASE");
        return ReadAll(cmd);
    }

    // Hizli butonlar: son N gunde en cok satilan, favori olmayan urunler.
    public static List<Product> Frequent(int days = 30, int limit = 24)
    {
        using var c = Db.Open();
        // 86400000 ms per day; the long literal keeps the product from overflowing int, and 30
        // days reaches back 2,592,000,000 ms.
        var since = Db.Now() - days * 86400000L;
        // Sums quantityMilli per barcode over non-canceled sales since the cutoff. Barcodes with
        // no products row drop out at the join, favorites are filtered out, and the outer ORDER BY
        // sets the ranking before LIMIT.
        using var cmd = Db.Command(c, $@"SELECT p.barcode, p.name, p.priceKurus, p.oldPriceKurus, p.stock, p.unit, p.vatRate, p.updatedAt, p.isFavorite, p.favoriteSort, p.domestic
FROM products p
INNER JOIN (
    SELECT si.barcode AS b, SUM(si.quantityMilli) AS q
    FROM sale_items si
    INNER JOIN sales s ON s.id = si.saleId
    WHERE s.canceled = 0 AND s.createdAt >= $since AND si.barcode != ''
    GROUP BY si.barcode
    ORDER BY q DESC
) t ON t.b = p.barcode
WHERE p.isFavorite = 0
ORDER BY t.q DESC
LIMIT $l",
            ("$since", since), ("$l", limit));
        return ReadAll(cmd);
    }

    public static void SetFavoriteOrder(IReadOnlyList<string> barcodes)
    {
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        // Position i gets sort i + 1, so ["A","B"] gives A=1 and B=2. Barcodes not listed keep
        // their old sort.
        for (int i = 0; i < barcodes.Count; i++)
            Db.Exec(c, "UPDATE products SET favoriteSort = $s WHERE barcode = $b",
                ("$s", i + 1), ("$b", barcodes[i]));
        tx.Commit();
        Changed?.Invoke();
    }

    private static int NextFavoriteSort(SqliteConnection c)
    {
        // Returns 1 when there are no favorites.
        using var cmd = Db.Command(c, "SELECT COALESCE(MAX(favoriteSort), 0) + 1 FROM products WHERE isFavorite = 1");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // Dahili kisa kodlar K00001... bicimindedir; en buyugun bir fazlasi dondurulur.
    public static string NextInternalCode()
    {
        using var c = Db.Open();
        // Only six-character codes count. K00007 and K00012 give max 12, so the result is
        // "K00013". Tails that are not numeric are skipped by TryParse.
        using var cmd = Db.Command(c, "SELECT barcode FROM products WHERE barcode LIKE 'K%' AND length(barcode) = 6");
        using var r = cmd.ExecuteReader();
        int max = 0;
        while (r.Read())
            if (int.TryParse(r.GetString(0).Substring(1), out int n)) max = Math.Max(max, n);
        return "K" + (max + 1).ToString("D5");
    }

    public static void SetFavorite(string barcode, bool favorite)
    {
        using var c = Db.Open();
        // NextFavoriteSort is computed even when the update matches nothing. Changed is raised
        // either way.
        if (favorite)
            // Siraya YALNIZCA ilk eklenmede girer; zaten favoriyken geri cagrilirsa
            // sira sonuna yeniden gonderip listeyi oynatmazdi.
            Db.Exec(c, "UPDATE products SET isFavorite = 1, favoriteSort = $s WHERE barcode = $b AND isFavorite = 0",
                ("$s", NextFavoriteSort(c)), ("$b", barcode));
        else
            Db.Exec(c, "UPDATE products SET isFavorite = 0, favoriteSort = 0 WHERE barcode = $b",
                ("$b", barcode));
        Changed?.Invoke();
    }

    public static void RaiseChanged() => Changed?.Invoke();

    private static List<string> ExtraBarcodes(SqliteConnection c, string barcode)
    {
        // Aliases come back sorted by barcode.
        using var cmd = Db.Command(c, "SELECT barcode FROM product_barcodes WHERE productBarcode = $b ORDER BY barcode", ("$b", barcode));
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    private static List<Product> ReadAll(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var list = new List<Product>();
        // 8 = isFavorite, 9 = favoriteSort, 10 = domestic
        while (r.Read()) list.Add(new Product
        {
            Barcode = r.GetString(0),
            Name = r.GetString(1),
            PriceKurus = r.GetInt64(2),
            OldPriceKurus = r.IsDBNull(3) ? null : r.GetInt64(3),
            Stock = r.GetInt32(4),
            Unit = r.GetString(5),
            VatRate = r.GetInt32(6),
            UpdatedAt = r.GetInt64(7),
            IsFavorite = r.FieldCount > 8 && r.GetInt32(8) != 0,
            FavoriteSort = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetInt32(9) : 0,
            Domestic = r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetInt32(10) != 0 : null
        });
        return list;
    }
}
