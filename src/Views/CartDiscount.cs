using System;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>Cart discount: percent of the items subtotal (%) or a flat amount (₺).</summary>
public sealed class CartDiscount
{
    /// <summary>Percent 0..100; 0 when the discount is a flat amount or empty.</summary>
    public decimal Percent { get; set; }

    /// <summary>Flat amount in kuruş; 0 when percent</summary>
    public long Amount { get; set; }

    /// <summary>
    /// Negative values count as no discount.
    /// </summary>
    public bool IsEmpty => Percent <= 0 && Amount <= 0;

    /// <summary>The discount in kuruş for an items subtotal (never above it).</summary>
    public long Of(long itemsKurus)
    {
        if (itemsKurus <= 0 || IsEmpty)
        {
            return 0;
        }

        // Percent comes before Amount, so if both are set the flat amount is ignored.
        if (Percent > 0)
        {
            // Rounded to the nearest kuruş with halves going up; 10% of 1 005 kuruş is 100.5,
            // which becomes 101.
            var byPercent = (long)Math.Round(itemsKurus * Percent / 100m, MidpointRounding.AwayFromZero);
            return Math.Min(itemsKurus, byPercent);
        }

        // The flat amount is capped at the subtotal, so the total can never go below zero.
        return Math.Min(itemsKurus, Amount);
    }

    public string Describe()
        => Percent > 0 ? "%" + Percent.ToString("0.##", Fmt.Tr) : Fmt.Tl(Amount);
}
