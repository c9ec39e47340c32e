using System.Drawing;
using System.IO;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.License;

namespace Talrivo.Desktop.Services;

/// <summary>
/// Fiş başlığındaki işletme bilgisi. Ayarlardaki dolu alanlar merkezdeki market profilini ezer;
/// boş alanlarda profildeki değer basılır.
/// </summary>
public static class Shop
{
    private static MarketProfile? Market => LicenseManager.Current?.Market;

    public static string Name =>
        Pick(AppSettings.Current.ShopName, Market?.Name ?? LicenseManager.Payload?.MarketName) ?? "Talrivo";

    public static string Address => Pick(AppSettings.Current.ShopAddress, Market?.Address) ?? "";

    public static string? Phone => Pick(AppSettings.Current.ShopPhone, Market?.Phone);

    public static string TaxOffice => AppSettings.Current.ShopTaxOffice;

    public static string TaxNo => AppSettings.Current.ShopTaxNo;

    /// <summary>The receipt footer of the given settings, else the market profile's.</summary>
    public static string FooterFor(AppSettings s) => Pick(s.ReceiptFooter, Market?.ReceiptFooter) ?? "";

    /// <summary>
    /// The logo file chosen on the printers screen, read into memory so the file stays free. Null
    /// when no file is set or it cannot be read as an image. The caller disposes the image.
    /// </summary>
    public static Image? Logo(string? path = null)
    {
        path ??= AppSettings.Current.ReceiptLogoPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (System.Exception ex) when (ex is IOException or System.ArgumentException or System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? Pick(string own, string? market) =>
        !string.IsNullOrWhiteSpace(own) ? own : string.IsNullOrWhiteSpace(market) ? null : market;
}
