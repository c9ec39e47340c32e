namespace Talrivo.Desktop.Views;

using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using ListView = System.Windows.Controls.ListView;
using Orientation = System.Windows.Controls.Orientation;
using RowDefinition = System.Windows.Controls.RowDefinition;

/// <summary>
/// Toplu etiket basım kuyruğu: her ürün için adet.
/// </summary>
public sealed class QueueRow : INotifyPropertyChanged
{
    private int _copies;

    public QueueRow(LabelItem item)
    {
        Item = item;
        _copies = item.Copies;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public LabelItem Item { get; }
    public string Name => Item.Name;
    public string Barcode => Item.Barcode;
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
