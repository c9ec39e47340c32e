using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrivo.Desktop.Data;

// ÜRÜN. PriceKurus / OldPriceKurus: kuruş cinsinden tam sayı.
public sealed class Product {
    public string Barcode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "adet"; // adet | kg
    /// <summary>
    /// Whole minor units, so 12,50 is stored as 1250; sums stay exact with no floating-point
    /// rounding.
    /// </summary>
    public long PriceKurus { get; set; }
    public long? OldPriceKurus { get; set; }
    public int Stock { get; set; }
    public int VatRate { get; set; }
    public bool IsFavorite { get; set; }
    public int FavoriteSort { get; set; }
    public List<string> ExtraBarcodes { get; set; } = new();
    // Yerli mi? Elle işaretlenmemiş ürünlerde null → barkoddan tahmin edilir
    // (GS1 Türkiye: "868"/"869" ile başlayanlar ülke kodudur).
    public bool? Domestic { get; set; }
    public long UpdatedAt { get; set; }

    // Birim kg olan her ürün tartılı sayılır — ayrı bir bayrak yok.
    public bool IsWeighed => Unit == "kg";

    // Elle işaretlenmemişse ülke kodundan: "868"/"869" ile başlayan GS1
    // numarası yerli üreticiye verilenidir.
    public bool IsDomestic => Domestic ?? DomesticByBarcode(Barcode);

    /// <summary>
    /// Both the length check and the prefix must hold; a short code such as "8681" is never treated
    /// as domestic.
    /// </summary>
    public static bool DomesticByBarcode(string barcode) =>
        barcode.Length >= 12 && (barcode.StartsWith("868", StringComparison.Ordinal) || barcode.StartsWith("869", StringComparison.Ordinal));

    /// <summary>
    /// Shallow copy: ExtraBarcodes stays the same list object, so adding to the clone's list also
    /// changes the original.
    /// </summary>
    public Product Clone() => (Product)MemberwiseClone();
}

// SATIR. Ürün satırla bağlanmadan önce dondurulmuş görüntü.
public sealed class SaleLine {
    public string Barcode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "adet";
    /// <summary>
    /// Thousandths of the unit: 1000 is one piece or 1 kg, 1250 is 1.25 kg.
    /// </summary>
    public int QuantityMilli { get; set; } = 1000;
    public long UnitPriceKurus { get; set; }
    /// <summary>
    /// Stored rather than recomputed, so a later change to the product's price never rewrites past
    /// sales.
    /// </summary>
    public long LineTotalKurus { get; set; }
    public int VatRate { get; set; }
}

// SATIŞ.
public sealed class SaleRecord {
    public long Id { get; set; }
    public long CreatedAt { get; set; }
    public long TotalKurus { get; set; }
    public long PaidKurus { get; set; }
    public long CardKurus { get; set; } // Parçalı ödemede kart payı; nakit = toplam − kart
    public string PaymentType { get; set; } = PaymentTypes.Cash;
    public string? DeviceName { get; set; }
    public string? ClientSaleId { get; set; }
    public string Source { get; set; } = "pc";
    public bool Canceled { get; set; }
    public long? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public long DiscountKurus { get; set; }
    public string? Note { get; set; }

    public List<SaleLine> Items { get; set; } = new();

    /// <summary>
    /// Sum of the line totals before DiscountKurus; TotalKurus is kept separately and not derived
    /// from this.
    /// </summary>
    public long ItemsKurus => Items.Sum(i => i.LineTotalKurus);
    /// <summary>
    /// Clamped at zero: paying 50,00 on a total of 80,00 gives 0 change, not −30,00.
    /// </summary>
    public long ChangeKurus => Math.Max(0, PaidKurus - TotalKurus);

    // Ödemenin nakit/kart payı.
    public long CashPartKurus => PaymentType switch {
        PaymentTypes.Cash => TotalKurus,
        PaymentTypes.Split => TotalKurus - CardKurus,
        _ => 0, // veresiye dahil — tahsilat o anda kasaya girmedi
    };
    /// <summary>
    /// Cash and card parts always add up to TotalKurus for Cash, Card and Split; for Credit and any
    /// unknown type both are 0.
    /// </summary>
    public long CardPartKurus => PaymentType switch {
        PaymentTypes.Card => TotalKurus,
        PaymentTypes.Split => CardKurus,
        _ => 0,
    };
}

public static class PaymentTypes {
    public const string Cash = "NAKIT";
    public const string Card = "KART";
    public const string Split = "PARCALI";
    public const string Credit = "VERESIYE";

    /// <summary>
    /// Any unrecognised value, including an empty string, is labelled as cash.
    /// </summary>
    public static string Label(string type) => type switch {
        Card => "Kart",
        Split => "Nakit + Kart",
        Credit => "Veresiye",
        _ => "Nakit",
    };
}

public sealed class DaySummary {
    public int Count { get; set; }
    public long TotalKurus { get; set; }
    public long CashKurus { get; set; }
    public long CardKurus { get; set; }
    public long CreditKurus { get; set; }
    public long DiscountKurus { get; set; }
    public long ReturnKurus { get; set; }
    public int ReturnCount { get; set; }
}

// İade bilgisi satışın notuna kodlanıyor — ayrı tablo yok. Düz metin notlar
// bu önekle başlamadığı için çakışmıyor; biçim yalnız bu dosyanın içinde bilinir.
public static class SaleNotes {
    private const string ReturnPrefix = "iade:";

    public static string Return(long originalSaleId) => ReturnPrefix + originalSaleId;

    /// <summary>
    /// Null, a plain note, or "iade:" followed by a non-number all give null; "iade:42" gives 42.
    /// </summary>
    public static long? ReturnOf(string? note) =>
        note != null
        && note.StartsWith(ReturnPrefix, StringComparison.Ordinal)
        && long.TryParse(note.Substring(ReturnPrefix.Length), out var id)
            ? id : null;
}
