/*
 * Converts kuruş amounts and milli-quantities to Turkish-formatted text and back, plus
 * Unix-millisecond time helpers.
 */
using System;
using System.Globalization;

namespace Talrivo.Desktop.Ui;

/// <summary>Display formatting. Money values are stored in kuruş.</summary>
public static class Fmt
{
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// 125050 becomes "1.250,50 TL" in tr-TR, which groups with '.' and uses ',' for decimals.
    /// </summary>
    public static string Tl(long kurus) => (kurus / 100m).ToString("N2", Tr) + " TL";

    public static string Plain(long kurus) => (kurus / 100m).ToString("0.00", Tr);

    public static long? ParseTl(string text)
    {
        // Accept "1.250,50", "1250.50", "125,50", " 12 " and a trailing " TL".
        var clean = (text ?? "").Trim().Replace("TL", "").Replace("₺", "").Replace(" ", "");
        if (clean.Length == 0)
            return null;
        // When a comma is present, dots are treated as thousands separators: "1.250,50" becomes
        // "1250.50", which gives 125050. Without a comma, "1.250" parses as 1.25, which gives 125.
        if (clean.Contains(','))
            clean = clean.Replace(".", "").Replace(',', '.');
        if (!decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0)
            return null;
        // Fractions of a kuruş round away from zero: 0.005 TL becomes 1.
        return (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Non-kg units use integer division, so 1500 milli shows as "1".
    /// </summary>
    public static string Qty(int quantityMilli, string unit) =>
        unit == "kg" ? (quantityMilli / 1000m).ToString("0.000", Tr) + " kg" : (quantityMilli / 1000).ToString(Tr);

    /// <summary>
    /// 1250 kuruş at 1250 milli is 1562.5, which rounds to 1563.
    /// </summary>
    public static long LineTotal(long unitPriceKurus, int quantityMilli) =>
        (long)Math.Round(unitPriceKurus * (decimal)quantityMilli / 1000m, MidpointRounding.AwayFromZero);

    public static DateTime Local(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;

    public static long DayStartMs(DateTime day) => new DateTimeOffset(day.Date).ToUnixTimeMilliseconds();
}
