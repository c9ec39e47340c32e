/*
 * Picks the accent color and writes it into the application's resources as colors, brushes and a
 * gradient. EffectiveHex prefers the stored setting, then the market theme from the license, then
 * the default. Normalize accepts only six hex digits and returns null otherwise, which lets each
 * source fall through. Apply derives a darker shade, lighter tints and a gradient by converting to
 * HSL and back.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Talrivo.Desktop.Data;

namespace Talrivo.Desktop.Ui;

/// <summary>Effective accent color: the shopkeeper's own pick overrides the market theme from
/// the license, which overrides the default. Invalid hex falls through silently.</summary>
public static class Theme
{
    /// <summary>Default green.</summary>
    public const string DefaultHex = "#159A4B";

    /// <summary>Twelve suggestions, starting with the default green.</summary>
    public static readonly (string Hex, string Name)[] Presets =
    [
        ("#159A4B", "Yeşil"), ("#0E7C66", "Zümrüt"), ("#0B7285", "Turkuaz"), ("#1E6FD9", "Mavi"),
        ("#283593", "Lacivert"), ("#6D28D9", "Mor"), ("#C2185B", "Pembe"), ("#C62828", "Kırmızı"),
        ("#8E1B3A", "Bordo"), ("#E65100", "Turuncu"), ("#795548", "Kahve"), ("#37474F", "Antrasit")
    ];

    public static string EffectiveHex
    {
        get
        {
            // Each source goes through Normalize, so an invalid stored value falls back to the
            // next source.
            var own = Normalize(AppSettings.Current.ThemeHex);
            if (own != null) return own;
            return Normalize(License.LicenseManager.Current?.Market?.ThemeHex) ?? DefaultHex;
        }
    }

    /// <summary>Returns the uppercase #RRGGBB form, or null when the value is not a color.</summary>
    public static string? Normalize(string? hex)
    {
        // Surrounding spaces and leading '#' characters are removed: " #15a04b" becomes "#15A04B".
        // A three-digit "#FFF" returns null.
        var value = (hex ?? "").Trim().TrimStart('#');
        return value.Length == 6 && int.TryParse(value, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out _)
            ? "#" + value.ToUpperInvariant()
            : null;
    }

    public static Color ToColor(string hex)
    {
        // An invalid input falls back to the default, so ConvertFromString always gets a valid
        // string.
        var normalized = Normalize(hex) ?? DefaultHex;
        return (Color)ColorConverter.ConvertFromString(normalized);
    }

    public static void Apply() => Apply(EffectiveHex);

    /// <summary>Repaints the brand resources: the base color, a darker shade, lighter tints and
    /// the gradient. Screens that use them as dynamic resources follow the change live.</summary>
    public static void Apply(string hex)
    {
        var primary = ToColor(hex);
        ToHsl(primary, out _, out _, out var lightness);
        // For the default green, lightness is about 0.343, so dark is about 0.209. Bright is
        // min(0.62, 0.453) = 0.453.
        var dark = WithLightness(primary, lightness * 0.61);
        var bright = WithLightness(primary, Math.Min(0.62, lightness + 0.11));

        // New frozen brushes replace the old entries instead of being changed, and consumers using
        // them as dynamic resources pick up the new objects.
        var res = Application.Current.Resources;
        res["BrandGreen"] = primary;
        res["BrandGreenDark"] = dark;
        res["BrandBrush"] = Frozen(primary);
        res["BrandDarkBrush"] = Frozen(dark);
        // The tints use fixed high lightness with capped saturation, so they stay pale whatever
        // the base color is.
        res["BrandSoftBrush"] = Frozen(WithLightness(primary, 0.93, maxSaturation: 0.6));
        res["BrandHoverBrush"] = Frozen(WithLightness(primary, 0.965, maxSaturation: 0.5));
        res["BrandSelectBrush"] = Frozen(WithLightness(primary, 0.91, maxSaturation: 0.55));

        // The gradient runs from the brighter shade at the top-left to the dark shade at the
        // bottom-right.
        var gradient = new LinearGradientBrush(bright, dark,
            new Point(0, 0), new Point(1, 1));
        gradient.Freeze();
        res["BrandGradient"] = gradient;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Color WithLightness(Color c, double lightness, double maxSaturation = 1.0)
    {
        ToHsl(c, out var h, out var s, out _);
        // Lightness is clamped to 0..1, so values like lightness * 0.61 or the +0.11 shift cannot
        // go out of range.
        return FromHsl(h, Math.Min(s, maxSaturation), Math.Max(0, Math.Min(1, lightness)));
    }

    private static void ToHsl(Color c, out double h, out double s, out double l)
    {
        var r = c.R / 255.0;
        var g = c.G / 255.0;
        var b = c.B / 255.0;
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2;
        // Greys have no hue, so hue and saturation are set to 0.
        if (max - min < 1e-9)
        {
            h = s = 0;
            return;
        }

        var d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // Hue is computed in sixths from whichever channel is largest; the +6 keeps red-dominant
        // hues non-negative. Dividing by 6 gives the range 0..1.
        h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        h /= 6;
    }

    private static Color FromHsl(double h, double s, double l)
    {
        if (s < 1e-9)
        {
            var v = (byte)Math.Round(l * 255);
            return Color.FromRgb(v, v, v);
        }

        var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        var p = 2 * l - q;
        // Each channel samples the hue offset by a third (red +1/3, blue -1/3), wrapped back into
        // 0..1.
        byte Channel(double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            return (byte)Math.Round((t < 1.0 / 6 ? p + (q - p) * 6 * t
                : t < 1.0 / 2 ? q
                : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6
                : p) * 255);
        }

        return Color.FromRgb(Channel(h + 1.0 / 3), Channel(h), Channel(h - 1.0 / 3));
    }
}
