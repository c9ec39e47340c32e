using System;
using System.Linq;
using System.Threading.Tasks;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.License;

namespace Talrivo.Desktop.Services;

public sealed class ScanMatch
{
    public Product Product { get; set; } = new Product();
    public int QuantityMilli { get; set; } = 1000;
    public string ScannedCode { get; set; } = "";
}

public sealed class Suggestion
{
    public string Name { get; set; } = "";
    public long? PriceKurus { get; set; }
}

public static class CatalogService
{
    /// <summary>Matches a scanned code against the local catalog, including weighing barcodes
    /// (13 digits: prefix(2) + item code(5) + total in thousandths of a kg(5)).</summary>
    public static ScanMatch? Resolve(string code)
    {
        code = code.Trim();
        if (code.Length == 0)
            return null;

        if (ProductRepository.Find(code) is { } product)
            return new ScanMatch { Product = product, ScannedCode = code };

        var settings = AppSettings.Current;
        var looksLikeWeightCode = settings.WeightBarcodes
                                  && code.Length == 13
                                  && code.All(char.IsDigit)
                                  && settings.WeightPrefixes.Split(',').Select(p => p.Trim())
                                      .Where(p => p.Length > 0).Any(p => code.StartsWith(p, StringComparison.Ordinal));
        if (!looksLikeWeightCode)
            return null;

        // The first seven digits, prefix plus item code, must themselves be a product code.
        if (ProductRepository.Find(code.Substring(0, 7)) is not { } weighed)
            return null;
        // The five digits after the item code are grams; "2012345012503" style codes with 01250
        // give 1.250 kg. The last digit is not read.
        var milli = int.Parse(code.Substring(7, 5));
        // A zero weight gives no match.
        return milli > 0 ? new ScanMatch { Product = weighed, QuantityMilli = milli, ScannedCode = code } : null;
    }

    /// <summary>Best-effort product details for an unknown barcode.</summary>
    public static Task<Suggestion?> SuggestAsync(string barcode) => TalrivoApi.ProductSuggestionAsync(barcode);
}
