/*
 * Wraps a LabelItem as a bindable row in the bulk print queue. Setting Copies clamps it to 1–500
 * (for example, 0 becomes 1 and 900 becomes 500), writes it through to the item, and raises
 * PropertyChanged for Copies.
 */
namespace Talrivo.Desktop.Views;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

/// <summary>
/// Toplu etiket basım kuyruğu: her ürün için adet.
/// </summary>
public sealed class QueueRow : INotifyPropertyChanged
{
    private int _copies;

    public QueueRow(LabelItem item)
    {
        Item = item;
        // The starting count is taken from the item without clamping.
        _copies = item.Copies;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public LabelItem Item { get; }
    public string Name => Item.Name;
    public string Barcode => Item.Barcode;
    /// <summary>
    /// The "/kg" suffix is added only when Unit is exactly "kg".
    /// </summary>
    public string PriceText => Fmt.Tl(Item.PriceKurus) + (Item.Unit == "kg" ? "/kg" : "");
    public int Copies
    {
        get => _copies;
        set
        {
            _copies = Math.Max(1, Math.Min(500, value));
            Item.Copies = _copies;
            Raise();
        }
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
