/*
 * These are the modal dialogs the sale screen opens: a price lookup, a cart discount, a receipt
 * view with reprint, cancel and return actions, a partial return form, a quick product creator and
 * the quick menu editor. Each public method builds its window with Dialogs.Shell and wires local
 * closures over captured locals. It then shows the window modally and turns DialogResult into its
 * return value, with null meaning the cashier backed out. Money is carried as long kuruş and
 * quantities as milli units. ShowReceipt opens Return, and ManageQuick opens QuickProduct, each
 * owned by the parent window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>The small dedicated dialogs the sale screen opens.</summary>
public static class SaleDialogs
{
    /// <summary>
    /// Each access looks the brush up again in the application resources; FindResource throws if
    /// the key is not defined.
    /// </summary>
    private static Brush Muted => (Brush)Application.Current.FindResource("MutedBrush");
    private static Brush Brand => (Brush)Application.Current.FindResource("BrandBrush");
    private static Brush Danger => (Brush)Application.Current.FindResource("DangerBrush");

    // One tap fills the name AND picks the VAT rate.
    private static readonly (string Name, int Vat)[] QuickIdeas =
    {
        ("Ekmek", 1), ("Yarım ekmek", 1), ("Simit", 1), ("Poğaça", 1),
        ("Su 0,5 L", 1), ("Su 5 L", 1), ("Damacana su 19 L", 1),
        ("Çay (bardak)", 10), ("Yumurta", 1), ("Poşet", 20), ("Tüp", 20), ("Gazete", 0)
    };

    /// <summary>What the price check found, so the caller can add it to the cart.</summary>
    public sealed class PriceCheckResult
    {
        /// <summary>
        /// PriceCheck sets exactly one of Product or Suggestion: Product for a local catalogue hit,
        /// Suggestion for a remote one. Code holds the trimmed text that was scanned.
        /// </summary>
        public Product? Product { get; init; }
        public Suggestion? Suggestion { get; init; }
        public string Code { get; init; } = "";
    }

    /// <summary>Scan or type a barcode to see its product or suggested price; add it to the cart when it is one.</summary>
    public static PriceCheckResult? PriceCheck(Window owner)
    {
        var w = Dialogs.Shell(owner, "Fiyat gör", 500, 360);
        var box = new TextBox { FontSize = 20, MinHeight = 44, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        var name = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), Text = "Barkodu okutun veya yazıp Enter'a basın" };
        var price = new TextBlock { FontSize = 40, FontWeight = FontWeights.Bold, Foreground = Brand };
        var detail = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        var esc = new TextBlock { Text = "Esc: kapat", Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };

        // found holds the latest successful lookup and is reset on every non-empty Enter. result
        // is copied from found only when "Sepete ekle" is clicked, so closing the window any other
        // way leaves it null.
        PriceCheckResult? found = null, result = null;
        // The handler is async, so while SuggestAsync is awaited another Enter can start a second
        // lookup in parallel.
        box.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            var code = box.Text.Trim();
            // Selecting the text makes the next scan overwrite the code instead of appending to
            // it.
            box.SelectAll();
            // An empty Enter keeps the previous display and the previous found, because found is
            // only cleared after this check.
            if (code.Length == 0) return;
            // Clearing found before the remote lookup stops "Sepete ekle" from adding the previous
            // product while the new code is still being resolved.
            found = null;
            // The local catalogue is checked first. A hit is shown at once, plays the OK sound and
            // never reaches the remote lookup.
            var product = CatalogService.Resolve(code)?.Product;
            if (product is not null)
            {
                found = new PriceCheckResult { Code = code, Product = product };
                name.Text = product.Name;
                price.Text = Fmt.Tl(product.PriceKurus) + (product.IsWeighed ? " /kg" : "");
                // The old price is appended only when it is set and above zero; the "is > 0"
                // pattern is false for null.
                detail.Text = $"Stok: {product.Stock}  ·  Kod: {product.Barcode}"
                              + (product.OldPriceKurus is > 0 ? $"  ·  Eski fiyat: {Fmt.Tl(product.OldPriceKurus!.Value)}" : "");
                Sounds.ScanOk();
                return;
            }
            name.Text = "Katalogda yok, merkezden bakılıyor…";
            price.Text = "";
            detail.Text = "";
            // The remote suggestion is requested only after a local miss. The labels are blanked
            // first so the previous product's price does not stay on screen while this is awaited.
            var suggestion = await CatalogService.SuggestAsync(code);
            // If the box text has changed since this lookup started, a newer scan owns the display
            // and this result is dropped without touching found.
            if (box.Text.Trim() != code) return;          // another scan beat this one
            name.Text = suggestion?.Name ?? "Bu barkod bulunamadı";
            // A suggestion without a positive price still becomes found and can be added. Only a
            // null suggestion is rejected, with the error sound.
            price.Text = suggestion?.PriceKurus is > 0 ? Fmt.Tl(suggestion.PriceKurus!.Value) : "";
            detail.Text = suggestion is null ? "" : "Önerilen fiyat · katalogda kayıtlı değil, sepete bu fiyatla eklenir";
            if (suggestion is null)
            {
                Sounds.Error();
                return;
            }
            found = new PriceCheckResult { Code = code, Suggestion = suggestion };
        };

        var add = Dialogs.Button("Sepete ekle", primary: true);
        var close = Dialogs.Button("Kapat", primary: false);
        add.Click += (_, _) =>
        {
            // Clicking Add before any lookup succeeds does nothing and keeps the dialog open.
            if (found is null) return;
            result = found;
            w.DialogResult = true;
        };
        close.Click += (_, _) => w.DialogResult = false;

        w.Content = Dialogs.Layout(
            new TextBlock { Text = "Ürünü sepete eklemeden fiyatına bakın", Foreground = Muted },
            box, name, price, detail, esc,
            Dialogs.Buttons(close, add));
        // The box takes focus on load so that a scanner's keystrokes land in it straight away.
        w.Loaded += (_, _) => box.Focus();
        // ShowDialog returns false or null when the window is closed or cancelled, and that maps
        // to a null result.
        return w.ShowDialog() == true ? result : null;
    }

    // ---------------- Discount ----------------

    /// <summary>Percent or fixed amount off the whole cart, optionally rounding the payable total.</summary>
    public static CartDiscount? Discount(Window owner, long itemsKurus, CartDiscount? current)
    {
        var w = Dialogs.Shell(owner, "İndirim", 470, 380);
        // Percent mode is the default when there is no discount or an empty one, or when the
        // current discount has a percent. Amount mode is chosen only for a fixed amount with no
        // percent.
        var percent = new RadioButton { Content = "Yüzde (%)", FontSize = 14, Margin = new Thickness(0, 10, 18, 0), IsChecked = current is null || current.IsEmpty || current.Percent > 0 };
        var amount = new RadioButton { Content = "Tutar (TL)", FontSize = 14, Margin = new Thickness(0, 10, 0, 0), IsChecked = current is not null && current.Percent <= 0 && current.Amount > 0 };
        // The box is prefilled from the current discount. A percent is shown with up to two
        // decimals in the Turkish culture, and an amount through Fmt.Plain.
        var box = new TextBox
        {
            FontSize = 22, MinHeight = 46, Margin = new Thickness(0, 10, 0, 0),
            Text = current is null || current.IsEmpty ? ""
                : current.Percent > 0 ? current.Percent.ToString("0.##", Fmt.Tr) : Fmt.Plain(current.Amount),
        };
        var preview = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
        CartDiscount? result = null;

        // Parse returns an empty CartDiscount for blank text, meaning remove the discount, and
        // null for anything invalid. A percent must parse and lie within 0 to 100 inclusive. The
        // dot is swapped for a comma so that "7.5" reads as 7,5 under the Turkish culture. An
        // amount goes through Fmt.ParseTl.
        CartDiscount? Parse()
        {
            var text = box.Text.Trim();
            if (text.Length == 0) return new CartDiscount();                        // clears the discount
            if (percent.IsChecked == true)
                return decimal.TryParse(text.Replace('.', ','), NumberStyles.Number, Fmt.Tr, out var p) && p is >= 0 and <= 100
                    ? new CartDiscount { Percent = p }
                    : null;
            return Fmt.ParseTl(text) is { } amt ? new CartDiscount { Amount = amt } : null;
        }
        // Refresh runs the same Parse that Apply uses. The preview therefore shows exactly the
        // discount that would be stored, with the payable total being itemsKurus minus
        // d.Of(itemsKurus).
        void Refresh()
        {
            var d = Parse();
            preview.Text = d is null
                ? "Değer geçersiz"
                : $"İndirim −{Fmt.Tl(d.Of(itemsKurus))}   →   Ödenecek {Fmt.Tl(itemsKurus - d.Of(itemsKurus))}";
            preview.Foreground = d is null ? Danger : Brand;
        }
        void Apply()
        {
            // Invalid input leaves the dialog open with the red "Değer geçersiz" preview; a result
            // is set only for a value that parses.
            var d = Parse();
            if (d is null) return;
            result = d;
            w.DialogResult = true;
        }

        // The preview follows typing and mode changes. Checked fires only on the radio button that
        // becomes checked, so both buttons need a handler.
        box.TextChanged += (_, _) => Refresh();
        percent.Checked += (_, _) => Refresh();
        amount.Checked += (_, _) => Refresh();
        // Enter in the box behaves like "Uygula".
        box.KeyDown += (_, e) => { if (e.Key == Key.Return) Apply(); };

        var quick = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // A quick button switches the mode and sets the text. Those two changes raise the Checked
        // and TextChanged handlers, which refresh the preview on their own.
        void Quick(string text, bool viaPercent, string value)
        {
            var b = Dialogs.Button(text, primary: false);
            b.Height = 34; b.MinWidth = 64; b.Margin = new Thickness(0, 0, 8, 8);
            b.Click += (_, _) => { (viaPercent ? percent : amount).IsChecked = true; box.Text = value; box.Focus(); box.SelectAll(); };
            quick.Children.Add(b);
        }
        Quick("%5", true, "5");
        Quick("%10", true, "10");
        Quick("%15", true, "15");
        Quick("%20", true, "20");
        // Offered only when the total has a kuruş part, with the amount set to that part. For
        // itemsKurus 12345, 12345 % 100 = 45, so 45 kuruş is entered as the fixed amount.
        if (itemsKurus % 100 != 0) Quick("Kuruşları sil", false, Fmt.Plain(itemsKurus % 100));
        // Offered from 1000 kuruş up and only when the total is not already a multiple of 500. For
        // 12345, 12345 % 500 = 345, so 345 kuruş off brings the items to 12000.
        if (itemsKurus >= 1000 && itemsKurus % 500 != 0)
            Quick("5 TL'ye yuvarla", false, Fmt.Plain(itemsKurus % 500));

        var clear = Dialogs.Button("Kaldır", primary: false);
        var cancel = Dialogs.Button("Vazgeç", primary: false);
        var ok = Dialogs.Button("Uygula", primary: true);
        // Kaldır returns an empty CartDiscount rather than null. The caller can then tell "remove
        // the discount" apart from "cancelled", which returns null.
        clear.Click += (_, _) => { result = new CartDiscount(); w.DialogResult = true; };
        cancel.Click += (_, _) => w.DialogResult = false;
        ok.Click += (_, _) => Apply();

        var mode = new StackPanel { Orientation = Orientation.Horizontal };
        mode.Children.Add(percent);
        mode.Children.Add(amount);
        w.Content = Dialogs.Layout(
            new TextBlock { Text = $"Sepet tutarı {Fmt.Tl(itemsKurus)}", FontSize = 15 },
            mode, box, quick, preview,
            Dialogs.Buttons(clear, cancel, ok));
        // Refresh runs on load so the prefilled value shows its preview before anything is typed.
        w.Loaded += (_, _) => { Refresh(); box.Focus(); box.SelectAll(); };
        return w.ShowDialog() == true ? result : null;
    }

    /// <summary>Shows a finalised sale as a receipt with reprint / cancel / return actions.
    /// Returns the status message for what the cashier did, or null when nothing was done.</summary>
    public static string? ShowReceipt(Window owner, SaleRecord sale)
    {
        var w = Dialogs.Shell(owner, $"Fiş #{sale.Id}", 600, 520);
        string? message = null;

        // The counts are keyed by barcode, a newline and the line name, and valued in milli units
        // like QuantityMilli. They drive both the "iade edildi" notes and the cancel rule.
        var alreadyReturned = SaleRepository.ReturnedQuantities(sale.Id);

        // A negative total marks this record as a return itself, because Return saves returns with
        // negative amounts.
        var returned = sale.TotalKurus < 0;
        var head = PaymentTypes.Label(sale.PaymentType) + "  ·  " + Fmt.Tl(sale.TotalKurus)
                   + (sale.PaymentType == PaymentTypes.Split ? $"  (kart {Fmt.Tl(sale.CardKurus)} · nakit {Fmt.Tl(sale.CashPartKurus)})" : "")
                   + (!string.IsNullOrWhiteSpace(sale.CustomerName) ? "  ·  " + sale.CustomerName : "")
                   + (sale.DiscountKurus > 0 ? $"  ·  indirim {Fmt.Tl(sale.DiscountKurus)}" : "");
        // The original receipt number is read back from the note that Return writes through
        // SaleNotes.Return.
        if (returned && SaleNotes.ReturnOf(sale.Note) is { } original)
            head += $"  ·  fiş #{original} iadesi";
        if (sale.Canceled) head += "  ·  İPTAL EDİLDİ";

        var rows = new StackPanel();
        foreach (var i in sale.Items)
        {
            // This key must match the one used in Return. Lines sharing the same barcode and name
            // share one returned count.
            int back = alreadyReturned.TryGetValue(i.Barcode + "\n" + i.Name, out var g) ? g : 0;
            rows.Children.Add(new TextBlock
            {
                Text = $"{Fmt.Qty(i.QuantityMilli, i.Unit)} × {i.Name}  —  {Fmt.Tl(i.LineTotalKurus)}"
                     + (back > 0 ? $"    (iade edildi: {Fmt.Qty(back, i.Unit)})" : ""),
                Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 14,
            });
        }

        var reprint = Dialogs.Button("Yeniden yazdır", primary: false);
        reprint.Click += (_, _) =>
        {
            // A reprint does not open the cash drawer. A print failure only shows a warning and
            // leaves the dialog open with message unchanged.
            try { Printing.ReceiptPrinter.Print(sale, openDrawer: false); message = $"Fiş #{sale.Id} yeniden yazdırıldı."; }
            catch (Exception ex) { MessageBox.Show(w, "Fiş yazdırılamadı: " + ex.Message, "Talrivo", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };

        var refund = Dialogs.Button("İade al", primary: true);
        // Returns cannot be taken from a cancelled sale or from a record that is itself a return.
        refund.IsEnabled = !sale.Canceled && !returned;
        refund.Click += (_, _) =>
        {
            // The return form is owned by this receipt window. A saved return closes the receipt
            // and passes the return's status message up; a cancelled return keeps the receipt
            // open.
            var done = Return(w, sale);
            if (done is null) return;
            message = done;
            w.DialogResult = true;
        };

        var cancelSale = Dialogs.Button("Satışı iptal et", primary: false);
        cancelSale.Foreground = Danger;
        // Cancelling is blocked once any line has been returned.
        cancelSale.IsEnabled = !sale.Canceled && alreadyReturned.Count == 0;
        cancelSale.Click += (_, _) =>
        {
            var go = MessageBox.Show(w,
                $"Fiş #{sale.Id} iptal edilsin mi? Stok geri eklenir"
                + (sale.PaymentType == PaymentTypes.Credit ? ", veresiye borcu silinir." : "."),
                "Talrivo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only an explicit Yes cancels; No or closing the box leaves the sale untouched.
            if (go != MessageBoxResult.Yes) return;
            SaleRepository.Cancel(sale.Id);
            message = $"Fiş #{sale.Id} iptal edildi.";
            w.DialogResult = true;
        };

        var close = Dialogs.Button("Kapat", primary: false);
        close.Click += (_, _) => w.DialogResult = false;

        w.Content = Dialogs.Layout(
            new TextBlock { Text = $"Fiş #{sale.Id}  ·  {Fmt.Local(sale.CreatedAt):dd.MM.yyyy HH:mm}", FontSize = 18, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = head, Foreground = Muted, Margin = new Thickness(0, 4, 0, 10), TextWrapping = TextWrapping.Wrap },
            new ScrollViewer { Content = rows, MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Dialogs.Buttons(cancelSale, reprint, close, refund));
        // The dialog result is ignored. message is returned however the window closed, so a
        // reprint message also survives a plain close.
        w.ShowDialog();
        return message;
    }

    /// <summary>Returns part of a sale back into stock.</summary>
    public static string? Return(Window owner, SaleRecord sale)
    {
        var w = Dialogs.Shell(owner, $"İade — fiş #{sale.Id}", 640, 560);
        // The same barcode-and-name key as ShowReceipt, so the returnable amounts match the
        // receipt's "iade edildi" notes.
        var alreadyReturned = SaleRepository.ReturnedQuantities(sale.Id);
        var itemsTotal = sale.Items.Sum(i => i.LineTotalKurus);
        // share is the paid total over the sum of line totals, which spreads any cart discount
        // over every line. Lines summing to 10000 with 9000 paid give 0.9. If the lines sum to
        // zero or less, share stays 1 and prices are not scaled.
        var share = itemsTotal > 0 ? (decimal)sale.TotalKurus / itemsTotal : 1m;   // paid / crossed-out

        // Only lines with a quantity still returnable get a row. maxMilli is the cap that
        // ReturnQuantity enforces.
        var rows = new List<(SaleLine line, int maxMilli, TextBox box)>();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        // Row 0 holds the column headers; item rows are appended below it.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Cell(UIElement element, int row, int col) { Grid.SetRow(element, row); Grid.SetColumn(element, col); grid.Children.Add(element); }
        Cell(new TextBlock { Text = "Ürün", Foreground = Muted, FontWeight = FontWeights.SemiBold }, 0, 0);
        Cell(new TextBlock { Text = "İade edilebilir", Foreground = Muted, FontWeight = FontWeights.SemiBold }, 0, 1);
        Cell(new TextBlock { Text = "İade miktarı", Foreground = Muted, FontWeight = FontWeights.SemiBold }, 0, 2);

        var total = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brand, Margin = new Thickness(0, 12, 0, 0) };
        // Card room left in a mixed sale = card part minus whatever earlier returns already refunded to it.
        var cardLeft = sale.PaymentType == PaymentTypes.Split
            ? Math.Max(0, sale.CardKurus - SaleRepository.CardRefunded(sale.Id)) : 0L;
        // This is the discounted unit price, rounded half away from zero. A unit price of 2500 at
        // a share of 0.9 gives 2250.
        long Share(SaleLine line) => (long)Math.Round(line.UnitPriceKurus * share, MidpointRounding.AwayFromZero);
        // The refund is recomputed from every row's box on each call, with each quantity capped by
        // ReturnQuantity.
        long Total() => rows.Sum(r => Fmt.LineTotal(Share(r.line), ReturnQuantity(r.box, r.line, r.maxMilli)));
        // The card takes the refund up to its remaining room and the rest is paid in cash. A
        // refund of 5000 with cardLeft 3500 gives 3500 to the card and 1500 in cash.
        long ToCard(long refund) => Math.Min(refund, cardLeft);      // what goes back to the card

        void Recalc()
        {
            var refund = Total();
            total.Text = "İade tutarı: " + Fmt.Tl(refund)
                         + (sale.PaymentType == PaymentTypes.Split && refund > 0
                             ? $"  (karta {Fmt.Tl(ToCard(refund))} · nakit {Fmt.Tl(refund - ToCard(refund))})" : "");
        }

        foreach (var line in sale.Items)
        {
            // left is the sold quantity minus what earlier returns have already taken back, in
            // milli units.
            int left = line.QuantityMilli - (alreadyReturned.TryGetValue(line.Barcode + "\n" + line.Name, out var back) ? back : 0);
            // The new row's index is the row count before it is added, so row 0 stays the header.
            var r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(new TextBlock { Text = line.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 0), FontSize = 14 }, r, 0);
            Cell(new TextBlock { Text = left > 0 ? Fmt.Qty(left, line.Unit) : "tamamı iade", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) }, r, 1);
            // Fully returned lines are listed as "tamamı iade" but get no box and no entry in
            // rows, so they can never add to the refund.
            if (left <= 0) continue;
            var box = new TextBox { Text = "0", Width = 96, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            box.TextChanged += (_, _) => Recalc();
            // Selecting on focus lets typing replace the default "0" instead of appending to it.
            box.GotKeyboardFocus += (_, _) => box.SelectAll();
            Cell(box, r, 2);
            rows.Add((line, left, box));
        }

        // How the money goes back depends on how it was paid.
        var note = sale.PaymentType switch
        {
            PaymentTypes.Card => "Ödeme kartla yapılmıştı: iade tutarını POS cihazından karta iade edin.",
            PaymentTypes.Split => $"Ödeme nakit + kartla yapılmıştı (kart {Fmt.Tl(sale.CardKurus)}, nakit {Fmt.Tl(sale.CashPartKurus)}): iade önce POS cihazından karta yapılır, kalanı kasadan nakit verilir.",
            PaymentTypes.Credit => $"Veresiye satıştı: tutar {sale.CustomerName} borcundan düşülür.",
            _ => "Ödeme nakitti: iade tutarını kasadan verin.",
        };
        var all = Dialogs.Button("Tümünü iade", primary: false);
        all.Click += (_, _) =>
        {
            // Fills every row with its full returnable quantity. kg lines get three decimals, so
            // 1250 becomes "1,250". Other units get whole units through integer division, so 3000
            // becomes "3". The TextChanged handlers then recalculate the total.
            foreach (var (line, left, box) in rows)
                box.Text = line.Unit == "kg"
                    ? ((decimal)left / 1000).ToString("0.000", Fmt.Tr)
                    : (left / 1000).ToString(Fmt.Tr);
        };
        var cancel = Dialogs.Button("Vazgeç", primary: false);
        cancel.Click += (_, _) => w.DialogResult = false;
        var ok = Dialogs.Button("İadeyi kaydet", primary: true);
        string? message = null;
        ok.Click += (_, _) =>
        {
            // Each row with a positive quantity becomes a negative SaleLine at the discounted unit
            // price. The sign is what puts the stock back when the record is saved.
            var lines = rows
                .Select(r => (r.line, qty: ReturnQuantity(r.box, r.line, r.maxMilli)))
                .Where(x => x.qty > 0)
                .Select(x => new SaleLine
                {
                    Barcode = x.line.Barcode,
                    Name = x.line.Name,
                    Unit = x.line.Unit,
                    UnitPriceKurus = Share(x.line),
                    QuantityMilli = -x.qty,                 // negative = returned to stock
                    LineTotalKurus = -Fmt.LineTotal(Share(x.line), x.qty),
                    VatRate = x.line.VatRate,
                })
                .ToList();

            // If no quantity was entered, the error sound plays, the message replaces the total
            // line and the dialog stays open.
            if (lines.Count == 0)
            {
                Sounds.Error();
                total.Text = "İade edilecek miktar girin.";
                return;
            }

            // A return is recorded exactly like a sale with negative amounts, so day totals and cash stay correct.
            var record = new SaleRecord
            {
                PaymentType = sale.PaymentType,
                PaidKurus = lines.Sum(l => l.LineTotalKurus),
                CardKurus = -ToCard(-lines.Sum(l => l.LineTotalKurus)),
                CustomerId = sale.CustomerId,
                CustomerName = sale.CustomerName,
                Note = SaleNotes.Return(sale.Id),
                Items = lines,
            };
            try
            {
                // Complete saves the return and prints it when the settings ask for that. A print
                // failure comes back as PrintError rather than an exception, so the return stays
                // recorded and the failure is appended to the message.
                var result = SaleService.Complete(record, printReceipt: AppSettings.Current.ReceiptAutoPrint);
                // TotalKurus is negative for a return, so it is negated to show a positive refund.
                var line = $"İade #{result.SaleId} kaydedildi · {Fmt.Tl(-record.TotalKurus)} ";
                var how = record.PaymentType switch
                {
                    PaymentTypes.Card => "karta iade edilecek",
                    PaymentTypes.Split => $"iade edilecek: {Fmt.Tl(-record.CardKurus)} karta, {Fmt.Tl(-record.CashPartKurus)} nakit",
                    PaymentTypes.Credit => "borçtan düşüldü",
                    _ => "nakit verilecek",
                };
                // The message is built from the saved record, so a split sale reports the card and
                // cash parts that were actually stored.
                message = line + how + (result.PrintError is null ? "" : " · Fiş yazdırılamadı: " + result.PrintError);
                Sounds.SaleDone();
                w.DialogResult = true;
            }
            catch (Exception ex)
            {
                // A failed save keeps the dialog open and shows the exception text in place of the
                // total, so the cashier can try again or cancel.
                Sounds.Error();
                total.Text = "Kaydedilemedi: " + ex.Message;
            }
        };

        w.Content = Dialogs.Layout(
            new TextBlock { Text = $"Fiş #{sale.Id} · {Fmt.Local(sale.CreatedAt):dd.MM.yyyy HH:mm} · {Fmt.Tl(sale.TotalKurus)}", FontSize = 16, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = note, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) },
            new ScrollViewer { Content = grid, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            total,
            Dialogs.Buttons(all, cancel, ok));
        // Recalc runs on load so the total reads zero, with no split note, before anything is
        // typed.
        w.Loaded += (_, _) => Recalc();
        return w.ShowDialog() == true ? message : null;
    }

    /// <summary>A small form for products that have no barcode: one click on an idea, type a price.</summary>
    public static void QuickProduct(Window owner)
    {
        var w = Dialogs.Shell(owner, "Hızlı menüye ürün ekle", 660, 640);
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Brand, FontWeight = FontWeights.SemiBold };
        TextBox nameBox = new() { FontSize = 15 };
        TextBox priceBox = new() { FontSize = 15 };
        // The Tag is what gets stored as the product's unit. "Adet" is preselected.
        ComboBox unit = new()
        {
            Items = { new ComboBoxItem { Content = "Adet", Tag = "adet" }, new ComboBoxItem { Content = "Kilogram", Tag = "kg" } },
            SelectedIndex = 0,
        };
        // The Tags hold the VAT rates 0, 1, 10 and 20 as boxed ints, and %1 is preselected.
        ComboBox vat = new()
        {
            Items = { new ComboBoxItem { Content = "%0", Tag = 0 }, new ComboBoxItem { Content = "%1", Tag = 1 }, new ComboBoxItem { Content = "%10", Tag = 10 }, new ComboBoxItem { Content = "%20", Tag = 20 } },
            SelectedIndex = 1,
        };

        var suggestions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var idea in QuickIdeas)
        {
            var b = Dialogs.Button(idea.Name, primary: false);
            b.Height = 32; b.MinWidth = 0; b.Padding = new Thickness(10, 0, 10, 0); b.Margin = new Thickness(0, 0, 6, 6);
            b.Click += (_, _) =>
            {
                nameBox.Text = idea.Name;
                // First throws when no item matches. Every VAT in QuickIdeas is 0, 1, 10 or 20, so
                // each idea finds its item. The price box then takes focus for the remaining
                // input.
                vat.SelectedItem = vat.Items.OfType<ComboBoxItem>().First(i => (int)i.Tag == idea.Vat);
                priceBox.Focus();
                priceBox.SelectAll();
            };
            suggestions.Children.Add(b);
        }

        // Labelled inputs side by side so the form does not read like a stacked wizard.
        var form = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        // Seven star-sized columns: the inputs sit at indices 0, 2, 4 and 6, with thin spacers
        // between them.
        foreach (var portion in new[] { 2.2, 0.15, 1, 0.15, 1, 0.15, 0.8 })
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(portion, GridUnitType.Star) });
        void Cell(string label, FrameworkElement input, int col)
        {
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) });
            s.Children.Add(input);
            Grid.SetColumn(s, col);
            form.Children.Add(s);
        }
        Cell("Ürün adı", nameBox, 0);
        Cell("Fiyat (TL)", priceBox, 2);
        Cell("Birim", unit, 4);
        Cell("KDV", vat, 6);

        string? pickedImage = null;
        // picker is declared before PickImage because the Picker constructor takes PickImage as
        // its callback, and PickImage calls back into picker. It is assigned before any click can
        // happen.
        PictureUi.Picker? picker = null;
        void PickImage()
        {
            var path = PictureUi.PickFile(w, "Hızlı ürün resmi");
            if (path is null) return;
            // A null preview means the file could not be read. The previously picked image, if
            // any, stays in place.
            var preview = ProductImages.Preview(path);
            if (preview is null)
            {
                Sounds.Error();
                status.Foreground = Danger;
                status.Text = "Bu dosya açılamadı. PNG, JPG, BMP veya GIF seçin.";
                return;
            }
            picker!.Show(preview);
            // Only the path is kept. The file is copied under the product's code after the product
            // has been saved.
            pickedImage = path;
        }
        picker = new PictureUi.Picker(72, "Resim ekle", PickImage);
        var imageBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        imageBlock.Children.Add(new TextBlock { Text = "Resim (isteğe bağlı)", FontWeight = FontWeights.SemiBold });
        imageBlock.Children.Add(new TextBlock { Text = "Satış ekranındaki düğmede görünür. Kutuya tıklayıp PNG veya JPG seçin; kare resimler en iyi durur.", Foreground = Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 440 });
        var imageRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        imageRow.Children.Add(picker.View);
        imageRow.Children.Add(imageBlock);

        var create = Dialogs.Button("Oluştur ve hızlı menüye ekle", primary: true);
        create.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        create.Margin = new Thickness(0, 10, 0, 0);
        create.Click += (_, _) =>
        {
            var name = nameBox.Text.Trim();
            // A non-empty name and a price that parses above zero are both required; otherwise
            // nothing is saved.
            if (name.Length == 0 || Fmt.ParseTl(priceBox.Text) is not { } price || price <= 0)
            {
                Sounds.Error();
                status.Foreground = Danger;
                status.Text = "Ad ve fiyat girin.";
                return;
            }
            var product = new Product
            {
                Barcode = ProductRepository.NextInternalCode(),
                Name = name,
                PriceKurus = price,
                Unit = (unit.SelectedItem as ComboBoxItem)?.Tag as string ?? "adet",
                VatRate = (vat.SelectedItem as ComboBoxItem)?.Tag is int rate ? rate : 0,
                IsFavorite = true,
            };
            ProductRepository.Save(product);
            if (pickedImage is not null)
            {
                // The product is already stored, so a failed image copy is swallowed rather than
                // undoing the save.
                try { ProductImages.SetFromFile(product.Barcode, pickedImage); }
                catch (Exception) { /* the product is saved already; the picture can be added from its card */ }
            }
            status.Foreground = Brand;
            status.Text = $"Eklendi: {product.Name} · {Fmt.Tl(product.PriceKurus)} · kod {product.Barcode}. Bir sonrakini yazabilirsiniz.";
            // Name, price and picture are cleared for the next product, while unit and VAT keep
            // the last choice.
            nameBox.Clear();
            priceBox.Clear();
            pickedImage = null;
            picker!.Show(null);
            nameBox.Focus();
        };

        // Catalogue products show below, so one can be added to the quick menu from here.
        var search = new TextBox { FontSize = 15 };
        var list = new ListBox { Height = 170, FontSize = 14, Margin = new Thickness(0, 6, 0, 0) };
        void Refresh()
        {
            var term = search.Text.Trim();
            // With a blank search, the Frequent list leads and the Search results follow, minus
            // any barcode already shown. A non-blank search skips the frequent list.
            var frequent = term.Length == 0 ? ProductRepository.Frequent(30, 24) : new System.Collections.Generic.List<Product>();
            // frequent sellers lead the list
            var others = ProductRepository.Search(term, 150).Where(p => frequent.All(f => f.Barcode != p.Barcode));
            // The tuple flag adds the "çok satan" suffix, and Tag carries the Product for
            // AddSelected.
            list.ItemsSource = frequent.Select(p => (p, frequent: true))
                .Concat(others.Select(p => (p, frequent: false)))
                .Select(x => new ListBoxItem
                {
                    Content = $"{(x.p.IsFavorite ? "★ " : "")}{x.p.Name}   —   {Fmt.Tl(x.p.PriceKurus)}   ({x.p.Barcode})" + (x.frequent ? "   · çok satan" : ""),
                    Tag = x.p,
                    Padding = new Thickness(6, 4, 6, 4),
                }).ToList();
        }
        void AddToFavorites(Product p)
        {
            // A product already on the quick menu only gets a notice and nothing is written.
            if (p.IsFavorite)
            {
                status.Foreground = Muted;
                status.Text = $"{p.Name} zaten hızlı menüde.";
                return;
            }
            ProductRepository.SetFavorite(p.Barcode, true);
            Sounds.ScanOk();
            status.Foreground = Brand;
            status.Text = $"{p.Name} hızlı menüye eklendi.";
            // The list is reloaded so that the star prefix appears on the newly added product.
            Refresh();
        }
        void AddSelected()
        {
            if (list.SelectedItem is ListBoxItem { Tag: Product p }) AddToFavorites(p);
        }
        search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            var code = search.Text.Trim();
            if (code.Length == 0) return;
            // A code that resolves in the catalogue is added directly. Non-digit text is treated
            // as a name search and adds the currently selected list item instead.
            if (CatalogService.Resolve(code)?.Product is { } existing) { AddToFavorites(existing); search.Clear(); return; }
            if (!code.All(char.IsDigit)) { AddSelected(); return; }
            // An unknown barcode opens a new product card marked for the quick menu.
            var product = new Product { Barcode = code, IsFavorite = true };
            var editor = new ProductEditorWindow(product, isNew: true) { Owner = w };
            if (editor.ShowDialog() == true && editor.Result is { } saved)
            {
                // If the flag was unticked in the editor, it is set again, so the product still
                // ends up on the quick menu.
                if (!saved.IsFavorite) ProductRepository.SetFavorite(saved.Barcode, true);
                status.Foreground = Brand;
                status.Text = $"{saved.Name} kataloğa ve hızlı menüye eklendi.";
            }
            search.Clear();
            search.Focus();
        };
        search.TextChanged += (_, _) => Refresh();
        list.MouseDoubleClick += (_, _) => AddSelected();
        var addSelected = Dialogs.Button("Seçileni ekle", primary: false);
        addSelected.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        addSelected.Margin = new Thickness(0, 8, 0, 0);
        addSelected.Click += (_, _) => AddSelected();

        var close = Dialogs.Button("Kapat", primary: true);
        // The result is ignored because the method returns nothing; every change has already been
        // saved as it was made.
        close.Click += (_, _) => w.DialogResult = true;

        w.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Dialogs.Layout(
                new TextBlock { Text = "Barkodu olmayan yeni ürün", FontSize = 16, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = "Bir öneriye tıklayın veya adı yazın; ürüne otomatik kod verilir.", Foreground = Muted },
                suggestions,
                form,
                imageRow,
                create,
                new TextBlock { Text = "Katalogdan seç veya barkod okut", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) },
                new TextBlock { Text = "Ad yazıp çift tıklayın ya da barkodu okutun (katalogda yoksa ürün kartı açılır)", Foreground = Muted, TextWrapping = TextWrapping.Wrap },
                search, list, addSelected,
                status,
                Dialogs.Buttons(close)),
        };
        w.Loaded += (_, _) => { Refresh(); nameBox.Focus(); };
        w.ShowDialog();
    }

    /// <summary>The shop's own quick menu: the products the cashier keeps one click away on the sale screen,
    /// in the order they appear there.</summary>
    public static void ManageQuick(Window owner)
    {
        var w = Dialogs.Shell(owner, "Hızlı ürünleri düzenle", 680, 560);
        var list = new ListBox { Height = 380, FontSize = 15 };
        var status = new TextBlock { Foreground = Muted, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        // items mirrors the list's order and is replaced on every Load. Move indexes into it, and
        // Remove uses its Count after the reload.
        List<Product> items = new();

        // Load rebuilds the list from storage and reselects the product whose barcode is passed
        // in. Items are new objects after a reload, so the selection is matched by barcode.
        void Load(string? select = null)
        {
            items = ProductRepository.Favorites();
            list.ItemsSource = items.Select((p, i) =>
            {
                // The picture leads so a quick product can be told apart from any other one at a glance.
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var thumb = PictureUi.Thumb(ProductImages.Get(p.Barcode), 40);
                thumb.Margin = new Thickness(0, 0, 10, 0);
                row.Children.Add(thumb);
                // The number shown is the 1-based position on the sale screen.
                row.Children.Add(new TextBlock
                {
                    Text = $"{i + 1}.  {p.Name}   —   {Fmt.Tl(p.PriceKurus)}{(p.IsWeighed ? "/kg" : "")}   ({p.Barcode})",
                    VerticalAlignment = VerticalAlignment.Center,
                });
                return new ListBoxItem { Content = row, Tag = p, Padding = new Thickness(6, 4, 8, 4) };
            }).ToList();
            var at = select is null ? -1 : items.FindIndex(p => p.Barcode == select);
            if (at >= 0) { list.SelectedIndex = at; list.ScrollIntoView(list.SelectedItem); }
            // The status line is rewritten on every reload, which is why Remove sets its message
            // after calling Load.
            status.Text = items.Count == 0 ? "Hızlı menü boş." : $"{items.Count} ürün · satış ekranında bu sırayla görünür.";
        }
        Product? Selected() => (list.SelectedItem as ListBoxItem)?.Tag as Product;
        // The target is clamped to the list, so moving the first item up or the last item down is
        // a no-op. Otherwise the whole barcode order is rewritten and stored, then the list is
        // reloaded. With five items, Move(+1) on index 1 stores the order with that barcode at
        // index 2.
        void Move(int delta)
        {
            if (Selected() is not { } p) return;
            var from = items.FindIndex(x => x.Barcode == p.Barcode);
            var to = Math.Max(0, Math.Min(items.Count - 1, from + delta));
            if (to == from) return;
            var order = items.Select(x => x.Barcode).ToList();
            order.RemoveAt(from);
            order.Insert(to, p.Barcode);
            ProductRepository.SetFavoriteOrder(order);
            // After the reload, the moved item is selected and its container focused so repeated
            // Ctrl+arrow presses keep moving it. ContainerFromIndex can return null, hence the ?.
            Load(p.Barcode);
            (list.ItemContainerGenerator.ContainerFromIndex(to) as UIElement)?.Focus();
        }
        void Edit()
        {
            if (Selected() is not { } p) return;
            // re-read so the editor opens with the stored values
            if (ProductRepository.Find(p.Barcode) is not { } fresh) return;
            // The editor's result is ignored and the list is reloaded either way, so any edits
            // show up.
            new ProductEditorWindow(fresh, false) { Owner = w }.ShowDialog();
            Load(fresh.Barcode);
        }
        void Remove()
        {
            if (Selected() is not { } p) return;
            // After removal the same position is selected again, or the last item when the removed
            // one was last.
            var at = list.SelectedIndex;
            ProductRepository.SetFavorite(p.Barcode, false);
            Load();
            if (items.Count > 0) list.SelectedIndex = Math.Min(at, items.Count - 1);
            status.Text = $"{p.Name} hızlı menüden çıkarıldı (katalogda duruyor).";
        }

        list.MouseDoubleClick += (_, _) => Edit();
        // Unhandled keys return without setting Handled, so plain arrow keys keep the ListBox's
        // own navigation.
        list.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Return: Edit(); break;
                case Key.Delete: Remove(); break;
                // Moving needs Control alone; any other modifier combination falls through to the
                // default branch.
                case Key.Up when Keyboard.Modifiers == ModifierKeys.Control: Move(-1); break;
                case Key.Down when Keyboard.Modifiers == ModifierKeys.Control: Move(+1); break;
                default: return;
            }
            e.Handled = true;
        };

        var buttons = new StackPanel { Width = 150, Margin = new Thickness(12, 0, 0, 0) };
        // The array fixes the side buttons and their top-to-bottom order. Each action acts on the
        // current selection.
        foreach (var (text, action, primary) in new (string, Action, bool)[]
        {
            ("▲  Yukarı", () => Move(-1), false),
            ("▼  Aşağı", () => Move(1), false),
            ("Düzenle…", Edit, false),
            ("Resim ekle / değiştir…", () =>
            {
                if (Selected() is not { } p)
                {
                    status.Text = "Önce listeden bir ürün seçin, sonra resmini ekleyin.";
                    return;
                }
                var path = PictureUi.PickFile(w, p.Name + " — resim seç");
                if (path is null) return;
                // A failed image copy plays the error sound and shows a message. The list is
                // reloaded either way so the thumbnail stays current.
                try { ProductImages.SetFromFile(p.Barcode, path); status.Text = $"{p.Name} için resim eklendi."; }
                catch (Exception) { Sounds.Error(); status.Text = "Bu dosya açılamadı. PNG, JPG, BMP veya GIF seçin."; }
                Load(p.Barcode);
            }, false),
            ("Resmi kaldır", () =>
            {
                // Nothing happens when no product is selected or the product has no picture.
                if (Selected() is not { } p || ProductImages.Get(p.Barcode) is null) return;
                ProductImages.Remove(p.Barcode);
                status.Text = $"{p.Name} resmi kaldırıldı.";
                Load(p.Barcode);
            }, false),
            ("Çıkar", Remove, false),
            ("+ Ürün ekle…", () => { QuickProduct(w); Load(Selected()?.Barcode); }, true),
        })
        {
            buttons.Children.Add(SideButton(text, action, primary));
        }

        var body = new DockPanel();
        // The button column is docked right and added first. The list, added last, fills the
        // remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        body.Children.Add(buttons);
        body.Children.Add(list);

        var close = Dialogs.Button("Kapat", primary: true);
        close.Click += (_, _) => w.DialogResult = true;

        w.Content = Dialogs.Layout(
            new TextBlock { Text = "Ok tuşlarıyla seçin · Ctrl+↑/↓ taşır · Enter düzenler · Delete çıkarır", Foreground = Muted, Margin = new Thickness(0, 0, 0, 8) },
            body,
            status,
            Dialogs.Buttons(close));
        w.Loaded += (_, _) =>
        {
            Load();
            // The first item is selected and focused so the arrow keys and shortcuts work without
            // a click.
            if (items.Count > 0) { list.SelectedIndex = 0; (list.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus(); }
        };
        w.ShowDialog();
    }

    /// <summary>Reads a return quantity box as milli units, capped at what is still returnable; anything invalid counts as zero.</summary>
    internal static int ReturnQuantity(TextBox box, SaleLine line, int left)
    {
        // Both dot and comma are read as the decimal separator. Unparsable, zero or negative input
        // counts as 0.
        if (!decimal.TryParse(box.Text.Trim().Replace('.', ','), NumberStyles.Number, Fmt.Tr, out var qty) || qty <= 0) return 0;
        // kg lines convert to grams, so "1.25" becomes 1250. Other units are rounded to whole
        // units first, so "2,6" becomes 3000. The result is then capped at left, so "3" with 2000
        // returnable gives 2000.
        return (int)Math.Min(line.Unit == "kg" ? Math.Round(qty * 1000) : Math.Round(qty) * 1000, left);
    }

    /// <summary>A full-width button for the side column of the quick menu editor.</summary>
    internal static Button SideButton(string text, Action action, bool primary = false)
    {
        var b = Dialogs.Button(text, primary);
        b.Margin = new Thickness(0, 0, 0, 8);
        // The button stretches to the full width of the 150-pixel side column.
        b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        b.Click += (_, _) => action();
        return b;
    }
}
