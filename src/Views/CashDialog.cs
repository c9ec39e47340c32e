/*
 * Builds the till window entirely in code and prints the end-of-day report. Show puts together a
 * summary grid, the expected-cash figure, action buttons, a status line and a list of today's cash
 * moves. The local Refresh rebuilds all of these from CashRepository.Today,
 * CashRepository.TodayMoves and SaleRepository.Summary, and each action that stores or prints
 * something calls it afterwards. Printer failures are caught and shown in the status line with an
 * error sound, and the window stays open. ZReport builds receipt lines from the same day figures
 * and is used by the day-end button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>Kasa penceresi: gün başı para, kasa para girişi-çıkışı, çekmeceyi açma, gün sonu.</summary>
public static class CashDialog
{
    /// <summary>
    /// Each access looks the brush up in application resources again, so these keys must exist
    /// there when the window is built.
    /// </summary>
    private static System.Windows.Media.Brush Muted => (System.Windows.Media.Brush)Application.Current.FindResource("MutedBrush");
    private static System.Windows.Media.Brush Brand => (System.Windows.Media.Brush)Application.Current.FindResource("BrandBrush");
    private static System.Windows.Media.Brush Danger => (System.Windows.Media.Brush)Application.Current.FindResource("DangerBrush");
    public static void Show(Window owner)
    {
        var window = Dialogs.Shell(owner, "Kasa", 620, 660);

        var summary = new Grid();
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Appends one label and value pair as a new grid row. The row index is the current row
        // count, so rows appear in call order; bold marks the turnover line.
        void Row(string label, string value, bool bold = false)
        {
            int row = summary.RowDefinitions.Count;
            summary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, Margin = new Thickness(0, 3, 0, 0), Foreground = bold ? System.Windows.Media.Brushes.Black : Muted, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
            var v = new TextBlock { Text = value, Margin = new Thickness(0, 3, 0, 0), FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold, TextAlignment = TextAlignment.Right };
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            summary.Children.Add(l); summary.Children.Add(v);
        }
        var expected = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brand };
        var moves = new StackPanel();
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        void Refresh()
        {
            var drawer = CashRepository.Today();
            // Sales are summarised for the span from today's midnight to tomorrow's midnight, as
            // converted by Fmt.DayStartMs.
            var day = SaleRepository.Summary(Fmt.DayStartMs(DateTime.Today), Fmt.DayStartMs(DateTime.Today.AddDays(1)));
            // Both the children and the row definitions are cleared, so repeated refreshes rebuild
            // the grid instead of appending to it.
            summary.Children.Clear();
            summary.RowDefinitions.Clear();
            Row("Açılış (gün başı para)", Fmt.Tl(drawer.OpenKurus));
            Row("Nakit satış (iadeler düşülmüş)", Fmt.Tl(drawer.CashSalesKurus));
            Row("Veresiye tahsilatı (nakit)", Fmt.Tl(drawer.CollectKurus));
            Row("Para girişi", Fmt.Tl(drawer.InKurus));
            Row("Para çıkışı / masraf", "−" + Fmt.Tl(drawer.OutKurus));
            Row("Kart satış (kasaya girmez)", Fmt.Tl(day.CardKurus));
            Row("Veresiye satış (deftere)", Fmt.Tl(day.CreditKurus));
            Row($"Bugün {day.Count} satış · {day.ReturnCount} iade · ciro", Fmt.Tl(day.TotalKurus), bold: true);
            expected.Text = Fmt.Tl(drawer.ExpectedKurus);

            moves.Children.Clear();
            // At most 12 moves are listed. Out moves get a minus sign, and a note is appended only
            // when it is not empty.
            foreach (var move in CashRepository.TodayMoves().Take(12))
            {
                moves.Children.Add(new TextBlock
                {
                    Text = $"{Fmt.Local(move.CreatedAt):HH:mm}  {CashKinds.Label(move.Kind)}  {(move.Kind == CashKinds.Out ? "−" : "")}{Fmt.Tl(move.AmountKurus)}" + (move.Note.Length == 0 ? "" : $"  ·  {move.Note}"),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            if (moves.Children.Count == 0)
            {
                moves.Children.Add(new TextBlock { Text = "Bugün kasa hareketi yok.", Foreground = Muted });
            }
        }

        System.Windows.Controls.Button Action(string text, bool primary, Action click)
        {
            var b = Dialogs.Button(text, primary);
            b.Margin = new Thickness(0, 0, 8, 8);
            b.Click += (_, _) => click();
            return b;
        }

        // Shared by the opening amount, cash in and cash out. The kind decides which CashKinds
        // value is stored and whether a note is asked for.
        void MoveDialog(string kind, string title, string prompt)
        {
            var text = Dialogs.Prompt(window, title, prompt, "");
            var amount = Fmt.ParseTl(text);
            // Only a parsed positive amount is recorded. A null result, zero or a negative value
            // ends here with no message and no change.
            if (amount is not (null or <= 0))
            {
                // The opening amount never asks for a note. For other kinds, a cancelled note
                // prompt stores an empty note.
                string note = kind == CashKinds.Open ? "" : (Dialogs.Prompt(window, title, "Açıklama (ör. ekmekçi ödemesi, fatura)", "") ?? "");
                CashRepository.Add(kind, amount.Value, note);
                status.Foreground = Brand;
                status.Text = $"{CashKinds.Label(kind)} kaydedildi: {Fmt.Tl(amount.Value)}";
                Refresh();
            }
        }

        void OpenDrawer()
        {
            try
            {
                ReceiptPrinter.OpenDrawer();
                status.Foreground = Brand;
                status.Text = "Çekmece açma komutu gönderildi.";
            }
            catch (Exception ex)
            {
                Sounds.Error();
                status.Foreground = Danger;
                status.Text = ex.Message;
            }
        }

        void ZReport()
        {
            // Cancelling this prompt stops the whole day-end step. Text that ParseTl turns into
            // null still prints the report, just without a count.
            var counted = Dialogs.Prompt(window, "Gün sonu", "Kasada saydığınız nakit (boş bırakılabilir)", "");
            if (counted is null)
            {
                return;
            }

            var countedKurus = Fmt.ParseTl(counted);
            if (countedKurus is not null)
            {
                // The count is stored before printing, so it stays recorded even if the printer
                // throws below.
                CashRepository.Add(CashKinds.Count, countedKurus.Value, "Gün sonu");
            }

            try
            {
                // Qualified with the class name because the local ZReport function, which takes no
                // argument, hides the static method of the same name here.
                ReceiptPrinter.PrintLines(CashDialog.ZReport(countedKurus));
                status.Foreground = Brand;
                // The difference shown here uses a fresh read of the expected cash, taken after
                // the count was stored.
                status.Text = "Gün sonu raporu yazdırıldı." + (countedKurus is null ? "" : $" Fark: {Fmt.Tl(countedKurus.Value - CashRepository.Today().ExpectedKurus)}");
            }
            catch (Exception ex)
            {
                Sounds.Error();
                status.Foreground = Danger;
                status.Text = "Yazdırılamadı: " + ex.Message;
            }
            // Runs whether printing succeeded or failed, so a stored count still shows in the
            // list.
            Refresh();
        }

        var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        row.Children.Add(Action("Açılış tutarı", false, () => MoveDialog(CashKinds.Open, "Gün başı", "Kasadaki açılış parası (TL)")));
        row.Children.Add(Action("Para girişi", false, () => MoveDialog(CashKinds.In, "Para girişi", "Kasaya konan tutar (TL)")));
        row.Children.Add(Action("Para çıkışı / masraf", false, () => MoveDialog(CashKinds.Out, "Para çıkışı", "Kasadan alınan tutar (TL)")));
        row.Children.Add(Action("Çekmeceyi aç", false, OpenDrawer));
        row.Children.Add(Action("Gün sonu (Z raporu)", true, ZReport));

        var close = Dialogs.Button("Kapat", false);
        // Setting DialogResult closes the modal window and ends ShowDialog.
        close.Click += (_, _) => window.DialogResult = true;

        window.Content = Dialogs.Layout(
            new TextBlock { Text = "Kasada olması gereken nakit", Foreground = Muted },
            expected,
            new Border { Height = 1, Background = (System.Windows.Media.Brush)Application.Current.FindResource("LineBrush"), Margin = new Thickness(0, 10, 0, 8) },
            summary,
            row,
            status,
            new TextBlock { Text = "Bugünkü kasa hareketleri", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) },
            new ScrollViewer { Content = moves, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Dialogs.Buttons(close));
        // The first fill happens once the window has loaded; later fills come only from the
        // actions above.
        window.Loaded += (_, _) => Refresh();
        window.ShowDialog();
    }

    /// <summary>Gün sonu fişi: satışlar, nakit sayımı, fark.</summary>
    public static List<ReceiptLine> ZReport(long? countedKurus)
    {
        var settings = AppSettings.Current;
        var day = SaleRepository.Summary(Fmt.DayStartMs(DateTime.Today), Fmt.DayStartMs(DateTime.Today.AddDays(1)));
        var drawer = CashRepository.Today();
        // Works out the pre-discount figure from the day summary: TotalKurus 10,000, ReturnKurus
        // 500 and DiscountKurus 300 give 9,800.
        long gross = day.TotalKurus - day.ReturnKurus + day.DiscountKurus;
        // Starts from the shop header built from settings; the remaining lines are appended in
        // print order.
        var lines = ReceiptPrinter.Header(settings);
        lines.Add(ReceiptLine.EqualsBar());
        lines.Add(ReceiptLine.Center("GÜN SONU RAPORU (Z)", bold: true));
        lines.Add(ReceiptLine.Center(DateTime.Now.ToString("dd.MM.yyyy HH:mm"), small: true));
        lines.Add(ReceiptLine.Dash());
        lines.Add(ReceiptLine.Row("Satış adedi", day.Count.ToString()));
        lines.Add(ReceiptLine.Row("İade adedi", day.ReturnCount.ToString()));
        lines.Add(ReceiptLine.Row("Satış (indirimsiz)", Fmt.Tl(gross)));
        lines.Add(ReceiptLine.Row("İndirim", "-" + Fmt.Tl(day.DiscountKurus)));
        lines.Add(ReceiptLine.Row("İade", Fmt.Tl(day.ReturnKurus)));
        lines.Add(new ReceiptLine { Left = "NET CİRO", Right = Fmt.Tl(day.TotalKurus), Bold = true, Large = true });
        lines.Add(ReceiptLine.Dash());
        lines.Add(ReceiptLine.Row("Nakit", Fmt.Tl(day.CashKurus)));
        lines.Add(ReceiptLine.Row("Kart", Fmt.Tl(day.CardKurus)));
        lines.Add(ReceiptLine.Row("Veresiye", Fmt.Tl(day.CreditKurus)));
        lines.Add(ReceiptLine.Dash());
        lines.Add(ReceiptLine.Row("Kasa açılış", Fmt.Tl(drawer.OpenKurus)));
        lines.Add(ReceiptLine.Row("Nakit satış", Fmt.Tl(drawer.CashSalesKurus)));
        lines.Add(ReceiptLine.Row("Veresiye tahsilat", Fmt.Tl(drawer.CollectKurus)));
        lines.Add(ReceiptLine.Row("Para girişi", Fmt.Tl(drawer.InKurus)));
        lines.Add(ReceiptLine.Row("Para çıkışı", "-" + Fmt.Tl(drawer.OutKurus)));
        lines.Add(ReceiptLine.Row("BEKLENEN KASA", Fmt.Tl(drawer.ExpectedKurus), bold: true));
        // The counted and difference rows appear only when a count was given. Only a positive
        // difference gets an explicit plus, so 52,000 counted against 50,000 expected prints
        // +2,000 in Fmt.Tl form.
        if (countedKurus is not null)
        {
            var counted = countedKurus.Value;
            lines.Add(ReceiptLine.Row("SAYILAN", Fmt.Tl(counted), bold: true));
            long diff = counted - drawer.ExpectedKurus;
            lines.Add(ReceiptLine.Row("FARK", (diff > 0 ? "+" : "") + Fmt.Tl(diff), bold: true));
        }
        lines.Add(ReceiptLine.Dash());
        // Unlike the rest of the report, this figure comes from CustomerRepository with no date
        // range.
        lines.Add(ReceiptLine.Row("Toplam veresiye alacağı", Fmt.Tl(CustomerRepository.TotalBalance())));
        lines.Add(ReceiptLine.Stars());
        lines.Add(ReceiptLine.Center("Bilgi amaçlı rapordur", small: true));
        return lines;
    }
}
