/*
 * Keeps one PNG image per barcode in product_images and serves decoded, frozen bitmaps through a
 * static cache keyed by barcode. Get caches what it finds, including null for a missing or
 * undecodable image, so a miss is queried only once until that entry is dropped. SetFromFile and
 * Remove change the table, drop that cache entry and raise Changed, while Forget drops entries
 * without touching the table. Preview decodes a file for display and uses neither the table nor
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace Talrivo.Desktop.Data;

// Ürün resimleri en fazla 256 px'e küçültülüp PNG olarak DB'de tutulur;
// okunanlar bellekte önbelleğe alınır.
public static class ProductImages {
    private const int MaxSide = 256;
    private static readonly Dictionary<string, BitmapSource?> Cache = new(StringComparer.Ordinal);

    public static event Action? Changed;

    public static string FileFilter => "Resim|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm dosyalar|*.*";

    public static BitmapSource? Get(string barcode) {
        if (Cache.TryGetValue(barcode, out var image)) {
            return image;
        }
        using var conn = Db.Open();
        using var cmd = Db.Command(conn, "SELECT image FROM product_images WHERE barcode = $b",
            ("$b", barcode));
        // ExecuteScalar gives null when there is no row and DBNull for a NULL column, and the
        // as-cast turns both into null.
        var data = cmd.ExecuteScalar() as byte[];
        image = data != null ? Decode(data) : null;
        Cache[barcode] = image;
        return image;
    }

    // Dosya okunup küçültülür ve PNG olarak DB'ye yazılır; kaynak dosya
    // sonradan silinse de resim kaybolmaz.
    public static void SetFromFile(string barcode, string path) {
        BitmapSource decoded;
        using (var stream = File.OpenRead(path)) {
            // OnLoad reads all pixels before the using block closes the file, and only the first
            // frame is kept.
            decoded = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames[0];
        }
        // 1024×768 gives 256/1024 = 0.25, so the result is 256×192, while 200×100 gives min(1,
        // 1.28) = 1 and stays unscaled; Math.Max(1, …) avoids dividing by zero.
        var scale = Math.Min(1.0, (double)MaxSide / Math.Max(1, Math.Max(decoded.PixelWidth, decoded.PixelHeight)));
        BitmapSource image = scale < 1.0
            ? new TransformedBitmap(decoded, new System.Windows.Media.ScaleTransform(scale, scale))
            : decoded;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        using (var conn = Db.Open()) {
            Db.Exec(conn, """
                INSERT INTO product_images (barcode, image, updatedAt) VALUES ($b, $i, $t)
                ON CONFLICT(barcode) DO UPDATE SET image = $i, updatedAt = $t
                """, ("$b", barcode), ("$i", memory.ToArray()), ("$t", Db.Now()));
        }
        Cache.Remove(barcode);
        Changed?.Invoke();
    }

    public static void Remove(string barcode) {
        using (var conn = Db.Open()) {
            Db.Exec(conn, "DELETE FROM product_images WHERE barcode = $b", ("$b", barcode));
        }
        Cache.Remove(barcode);
        Changed?.Invoke();
    }

    internal static void Forget(params string[] barcodes) {
        foreach (var barcode in barcodes) {
            Cache.Remove(barcode);
        }
    }

    public static BitmapSource? Preview(string path) {
        try {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Only a 96-pixel-wide thumbnail is decoded, and a relative path makes new Uri throw,
            // which returns null like any other load failure.
            bitmap.DecodePixelWidth = 96;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        } catch (Exception) {
            return null;
        }
    }

    private static BitmapSource? Decode(byte[] bytes) {
        try {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The stream is disposed when Decode returns, which works because OnLoad reads it
            // fully during EndInit.
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        } catch (Exception) {
            return null;
        }
    }
}
