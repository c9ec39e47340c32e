/*
 * Holds one cart row as a bindable object. The price in kuruş and the quantity are kept in fields,
 * and each setter raises PropertyChanged for itself and for every computed text or total that
 * reads it, so bound views refresh without working anything out themselves. ToSaleLine copies the
 * current values, including the computed line total, into a SaleLine.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>
/// Sepetteki bir satır (ekran dilimi). Barkod yoksa satır "Çeşitli" olarak gösterilir.
/// </summary>
public sealed class CartLine : INotifyPropertyChanged
{
    /// <summary>Satırı tutan kimlik.</summary>
    public string Key { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Barcode, Unit and VatRate raise no change notification. Changing them later does not refresh
    /// SubText, IsWeighed, PriceText or QtyText until another setter raises those.
    /// </summary>
    public string Barcode { get; set; } = "";
    public string Unit { get; set; } = "adet";
    public int VatRate { get; set; }

    /// <summary>Barkod ürün listesinde kayıtlıysa.</summary>
    public bool InCatalog { get; set; }

    private long _unitPriceKurus;
    private bool _loading;
    private string _name = "";
    /// <summary>
    /// Starts at 1000. Fmt.Qty and Fmt.LineTotal decide how this scaled value is read.
    /// </summary>
    private int _quantityMilli = 1000;

    /// <summary>Ürün bilgisi henüz gelmediyse.</summary>
    public bool Loading
    {
        get => _loading;
        // NeedsPrice and PriceText both read Loading, so they are raised again here. While
        // loading, a zero price is not flagged and the price shows as an ellipsis.
        set { _loading = value; Raise(); Raise(nameof(NeedsPrice)); Raise(nameof(PriceText)); }
    }

    public string Name
    {
        get => _name;
        set { _name = value; Raise(); }
    }

    public long UnitPriceKurus
    {
        get => _unitPriceKurus;
        set
        {
            _unitPriceKurus = value;
            Raise();
            Raise(nameof(PriceText));
            Raise(nameof(TotalText));
            Raise(nameof(LineTotalKurus));
            Raise(nameof(NeedsPrice));
        }
    }

    public int QuantityMilli
    {
        get => _quantityMilli;
        set
        {
            _quantityMilli = value;
            Raise();
            Raise(nameof(QtyText));
            Raise(nameof(TotalText));
            Raise(nameof(LineTotalKurus));
        }
    }

    public bool IsWeighed => Unit == "kg";
    public long LineTotalKurus => Fmt.LineTotal(UnitPriceKurus, QuantityMilli);

    /// <summary>Fiyatı girilmemiş ürün.</summary>
    public bool NeedsPrice => !Loading && UnitPriceKurus <= 0;

    public string PriceText => Loading ? "…" : Fmt.Tl(UnitPriceKurus) + (IsWeighed ? "/kg" : "");
    public string QtyText => Fmt.Qty(QuantityMilli, Unit);
    public string TotalText => Fmt.Tl(LineTotalKurus);

    public string SubText => Barcode.Length != 0 ? Barcode : "Çeşitli";

    /// <summary>
    /// Snapshot for saving: LineTotalKurus is computed once here from the current price and
    /// quantity, so later edits to this line do not change the returned SaleLine.
    /// </summary>
    public SaleLine ToSaleLine() => new()
    {
        Barcode = Barcode,
        Name = Name,
        Unit = Unit,
        UnitPriceKurus = UnitPriceKurus,
        QuantityMilli = QuantityMilli,
        LineTotalKurus = LineTotalKurus,
        VatRate = VatRate,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
