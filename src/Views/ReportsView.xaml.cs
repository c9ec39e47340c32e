/*
 * Shows a sales report for a day range picked with two date pickers. Refresh turns the range into
 * a millisecond window and fills the totals, the sale grid and a top-ten item list from
 * SaleRepository. Picking a grid row calls ShowDetail, which lists that sale's items and enables
 * the receipt buttons; those actions reload the full sale by id and show a warning if they fail.
 * The view refreshes when SaleRepository raises Changed, when it becomes visible, and when
 * OnDayChanged runs after load. The quick-range buttons only set picker dates and never call
 * Refresh themselves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();

            FromPicker.SelectedDate = DateTime.Today;
            ToPicker.SelectedDate = DateTime.Today;

            // Refresh is queued through the dispatcher rather than called in place, so it runs on
            // this control's thread after the current work finishes.
            SaleRepository.Changed += () => Dispatcher.BeginInvoke(Refresh);
            IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
        }

        /// <summary>
        /// With no date picked, To falls back to From, so setting only one picker gives a one-day
        /// range.
        /// </summary>
        private DateTime From => FromPicker.SelectedDate ?? DateTime.Today;
        private DateTime To => ToPicker.SelectedDate ?? From;

        private void Refresh()
        {
            // The two dates are put in order so a reversed range still works. For example, From
            // the 12th and To the 10th give first = 10th and last = 12th.
            var first = From.Date <= To.Date ? From.Date : To.Date;
            var last = From.Date <= To.Date ? To.Date : From.Date;
            var start = Fmt.DayStartMs(first);
            // End is the start of the day after last, so the window is half-open and takes in all
            // of the last day. For example, last = 12th ends at 00:00 on the 13th.
            var end = Fmt.DayStartMs(last.AddDays(1));

            var summary = SaleRepository.Summary(start, end);
            TotalText.Text = Fmt.Tl(summary.TotalKurus);
            CountText.Text = summary.Count.ToString();
            CashText.Text = Fmt.Tl(summary.CashKurus);
            CardText.Text = Fmt.Tl(summary.CardKurus);
            CreditText.Text = Fmt.Tl(summary.CreditKurus);

            var rows = SaleRepository.Between(start, end);
            SalesGrid.ItemsSource = rows.Select(s => new SaleRow(s)).ToList();

            // Shows the ten best items in the window, each as a text line with name, quantity (up
            // to three decimals) and total.
            TopList.ItemsSource = SaleRepository.TopItems(start, end, 10)
                .Select(t => new TextBlock
                {
                    Text = $"{t.Name}  ·  {t.Quantity:0.###}  ·  {Fmt.Tl(t.TotalKurus)}",
                    Margin = new Thickness(0, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }).ToList();

            // The grid's list was just replaced, so the detail panel is cleared and its buttons
            // are disabled to match.
            ShowDetail(null);
        }

        private void OnSaleSelected(object sender, SelectionChangedEventArgs e)
        {
            ShowDetail((SalesGrid.SelectedItem as SaleRow)?.Sale);
        }

        private void ShowDetail(SaleRecord? sale)
        {
            ReprintButton.IsEnabled = sale != null;
            PreviewButton.IsEnabled = sale != null;
            // A canceled sale can still be reprinted or previewed, but it can't be canceled again.
            CancelButton.IsEnabled = sale != null && !sale.Canceled;

            if (sale == null)
            {
                DetailTitle.Text = "Satış seçin";
                DetailItems.ItemsSource = null;
                return;
            }

            // The items are read from the repository each time a sale is picked, not carried on
            // the grid row.
            var items = SaleRepository.Items(sale.Id);
            DetailTitle.Text = $"Fiş #{sale.Id} · {Fmt.Tl(sale.TotalKurus)}"
                + (sale.Canceled ? " (iptal)" : "");

            var lines = items.Select(i => new TextBlock
            {
                Text = $"{Fmt.Qty(i.QuantityMilli, i.Unit)} × {i.Name}  —  {Fmt.Tl(i.LineTotalKurus)}",
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            }).ToList();

            // For a split payment, a muted line with the card and cash parts is put above the item
            // lines.
            if (sale.PaymentType == PaymentTypes.Split)
            {
                lines.Insert(0, new TextBlock
                {
                    Text = $"Nakit + Kart: kart {Fmt.Tl(sale.CardKurus)} · nakit {Fmt.Tl(sale.CashPartKurus)}",
                    Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
                    Margin = new Thickness(0, 0, 0, 6),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            DetailItems.ItemsSource = lines;
        }

        private void OnReprint(object sender, RoutedEventArgs e)
        {
            // The grid row's sale is reloaded by id with Get before printing. With no row picked,
            // or no sale found, the handler returns without a message.
            if (SalesGrid.SelectedItem is not SaleRow { Sale: var sale }
                || SaleRepository.Get(sale.Id) is not { } full)
            {
                return;
            }

            try
            {
                ReceiptPrinter.Print(full, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), $"Fiş yazdırılamadı: {ex.Message}",
                    "Talrivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCancelSale(object sender, RoutedEventArgs e)
        {
            if (SalesGrid.SelectedItem is not SaleRow { Sale: var sale })
            {
                return;
            }

            var answer = MessageBox.Show(Window.GetWindow(this),
                $"Fiş #{sale.Id} iptal edilsin mi? Stoklar geri eklenir.",
                "Talrivo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            // OnCancelSale doesn't call Refresh. The grid and totals change only through one of
            // the refresh paths named above.
            SaleRepository.Cancel(sale.Id);
        }

        private void OnDayChanged(object sender, SelectionChangedEventArgs e)
        {
            // The constructor sets both pickers after InitializeComponent. This guard keeps those
            // early changes from refreshing before the control is loaded.
            if (IsLoaded)
            {
                Refresh();
            }
        }

        private void OnPreview(object sender, RoutedEventArgs e)
        {
            if (SalesGrid.SelectedItem is not SaleRow { Sale: var sale }
                || SaleRepository.Get(sale.Id) is not { } full)
            {
                return;
            }

            try
            {
                ReceiptPrinter.Preview(full);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message,
                    "Talrivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnExportReceipt(object sender, RoutedEventArgs e)
        {
            // Unlike reprint and preview, export tells the user to pick a sale when none is
            // available.
            if (SalesGrid.SelectedItem is not SaleRow { Sale: var sale }
                || SaleRepository.Get(sale.Id) is not { } full)
            {
                MessageBox.Show(Window.GetWindow(this), "Önce bir satış seçin.",
                    "Talrivo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var path = PrintExport.AskPath("Fişi kaydet", $"talrivo-fis-{full.Id}", true);
            // A null path ends the export without writing anything.
            if (path == null)
            {
                return;
            }

            try
            {
                ReceiptPrinter.Export(full, path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message,
                    "Talrivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnExportCsv(object sender, RoutedEventArgs e)
        {
            // Uses the same ordering as Refresh, so the file name and rows use ascending dates
            // even when the pickers are reversed.
            var first = From.Date <= To.Date ? From.Date : To.Date;
            var last = From.Date <= To.Date ? To.Date : From.Date;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"talrivo-satis-{first:yyyyMMdd}-{last:yyyyMMdd}.csv",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            var start = Fmt.DayStartMs(first);
            var end = Fmt.DayStartMs(last.AddDays(1));
            // The file is semicolon-separated with CRLF line ends. The header names the eight
            // columns in the order they are appended below.
            var csv = new System.Text.StringBuilder("fis;saat;kaynak;odeme;tutar;durum;nakit;kart\r\n");
            foreach (var s in SaleRepository.Between(start, end))
            {
                // A Source of "phone" becomes telefon and any other value becomes kasa. Canceled
                // sales stay in the export, marked iptal; other rows leave that column empty.
                csv.Append(s.Id).Append(';')
                    .Append(Fmt.Local(s.CreatedAt).ToString("dd.MM.yyyy HH:mm")).Append(';')
                    .Append(s.Source == "phone" ? "telefon" : "kasa").Append(';')
                    .Append(PaymentTypes.Label(s.PaymentType)).Append(';')
                    .Append(Fmt.Plain(s.TotalKurus)).Append(';')
                    .Append(s.Canceled ? "iptal" : "").Append(';')
                    .Append(Fmt.Plain(s.CashPartKurus)).Append(';')
                    .Append(Fmt.Plain(s.CardPartKurus)).Append("\r\n");
            }

            // UTF8Encoding(true) writes a byte-order mark before the text.
            System.IO.File.WriteAllText(dialog.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
            MessageBox.Show(Window.GetWindow(this), "Satışlar dışa aktarıldı.",
                "Talrivo", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnPrevDay(object sender, RoutedEventArgs e)
        {
            // Both ends move together, so the range keeps its length. For example, the 3rd to the
            // 5th becomes the 2nd to the 4th.
            FromPicker.SelectedDate = From.AddDays(-1);
            ToPicker.SelectedDate = To.AddDays(-1);
        }

        private void OnNextDay(object sender, RoutedEventArgs e)
        {
            FromPicker.SelectedDate = From.AddDays(1);
            ToPicker.SelectedDate = To.AddDays(1);
        }

        private void OnToday(object sender, RoutedEventArgs e)
        {
            FromPicker.SelectedDate = DateTime.Today;
            ToPicker.SelectedDate = DateTime.Today;
        }

        private void OnThisWeek(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // DayOfWeek counts Sunday as 0, so (value + 6) % 7 gives the days since Monday. For
            // example, Wednesday (3) steps back 2 days and Sunday (0) steps back 6.
            var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            FromPicker.SelectedDate = monday;
            ToPicker.SelectedDate = today;
        }

        private void OnThisMonth(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // The range runs from the first day of the current month through today.
            FromPicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
            ToPicker.SelectedDate = today;
        }
    }
}
