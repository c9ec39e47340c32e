/*
 * Lists products in a grid filtered by the search box and an optional low-stock switch, and
 * rebuilds the list on load, after a debounced pause in typing, and whenever the product
 * repository raises Changed. Buttons act on the selected rows: they toggle the quick menu, queue
 * labels, delete after confirmation, or open the editor dialog. The view can also print a
 * low-stock list and export products to a semicolon CSV file. It can import products from a
 * semicolon or comma CSV file, matching existing products by barcode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views
{
    /// <summary>Ürün listesi — WPF karşılığı.</summary>
    public partial class ProductsView : UserControl
    {
        // Stok düşük eşiği.
        private const int LowStockLimit = 3;

        // Aramayı gecikmeyle uygula — araya girince ızgarayı söküp kurmamak için.
        private readonly System.Windows.Threading.DispatcherTimer _searchDelay =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        public ProductsView()
        {
            InitializeComponent();
            // Stopping first makes the timer fire once per pause instead of repeating every 250
            // ms.
            _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); Refresh(); };
            // BeginInvoke queues the rebuild on this view's dispatcher, so the grid is touched on
            // the UI thread whatever thread raises Changed.
            ProductRepository.Changed += () => Dispatcher.BeginInvoke(Refresh);
            Loaded += (_, _) => Refresh();
        }

        private void Refresh()
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as unchecked.
            var filter = LowStockBox.IsChecked == true;
            // Eksik filtresinde stoğu en az olanı en üstten görmek işe yarar.
            var list = ProductRepository.Search(SearchBox.Text, 2000).ToList();
            // The low-stock filter works only on the first 2000 search results. Without the
            // filter, the repository's order is kept.
            if (filter) list = list.Where(IsLow).OrderBy(p => p.Stock).ToList();

            // Each product is wrapped in a ProductRow, and Selected unwraps the rows again.
            ProductGrid.ItemsSource = list.Select(p => new ProductRow(p)).ToList();
            var total = ProductRepository.Count();
            // With the filter on, the footer counts low items. With no search text it shows the
            // stored total. Otherwise it shows matches over total, for example 12 matches out of
            // 340 gives "12 / 340 ürün".
            FooterText.Text = filter
                ? $"{list.Count} ürünün stoğu {LowStockLimit} ve altında"
                : SearchBox.Text.Trim().Length == 0 ? $"{total} ürün kayıtlı" : $"{list.Count} / {total} ürün";
            // Eksik yalnızca o ekranda basılır.
            PrintLowButton.Visibility = filter && list.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Whitespace-only text hides the hint, but the footer treats it as an empty search.
            SearchHint.Visibility = SearchBox.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Stoğu bitmiş ya da eşiğin altında bir ürün mü? Tartılan ürünlerde stok anlamsız.</summary>
        private static bool IsLow(Product p) => !p.IsWeighed && p.Stock <= LowStockLimit;

        private void OnLowStockChanged(object sender, RoutedEventArgs e)
        {
            // Before the view is loaded this is skipped, because the Loaded handler does the first
            // Refresh.
            if (IsLoaded) Refresh();
        }

        private void OnQuickClick(object sender, RoutedEventArgs e)
        {
            var picked = Selected.ToList();
            if (picked.Count == 0) return;
            // Hepsi zaten hızlıdaysa bu bir "kaldır" tıklaması.
            var add = picked.Any(p => !p.IsFavorite);
            foreach (var p in picked) ProductRepository.SetFavorite(p.Barcode, add);
            FooterText.Text = add
                ? $"{picked.Count} ürün hızlı menüye eklendi (sırası satış ekranında Düzenle ile değişir)."
                : $"{picked.Count} ürün hızlı menüden çıkarıldı.";
        }

        private void OnPrintLowClick(object sender, RoutedEventArgs e)
        {
            // Reads the whole repository, ignoring the search text, and sorts by name. The
            // printout can therefore list more products than the grid shows.
            var low = ProductRepository.Search(null, int.MaxValue)
                .Where(IsLow).OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();

            var lines = ReceiptPrinter.Header(AppSettings.Current);
            lines.Add(ReceiptLine.EqualsBar());
            lines.Add(ReceiptLine.Center("EKSİK LİSTESİ", bold: true));
            lines.Add(ReceiptLine.Center(DateTime.Now.ToString("dd.MM.yyyy HH:mm"), false, true));
            lines.Add(ReceiptLine.Row("ÜRÜN", "STOK", true, true));
            lines.Add(ReceiptLine.Dash());
            foreach (var p in low) lines.Add(ReceiptLine.Row(p.Name, p.Stock.ToString()));
            lines.Add(ReceiptLine.Dash());
            lines.Add(ReceiptLine.Row("Toplam", low.Count + " ürün", bold: true));
            lines.Add(ReceiptLine.Stars());

            // The footer changes only when printing succeeds. Any exception is shown as a warning
            // instead of escaping the click handler.
            try
            {
                ReceiptPrinter.PrintLines(lines);
                FooterText.Text = "Eksik listesi yazdırıldı.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Yazdırılamadı: " + ex.Message, "Talrivo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Restarting the timer on every keystroke postpones Refresh until typing pauses for
            // 250 ms.
            _searchDelay.Stop();
            _searchDelay.Start();
        }

        /// <summary>
        /// This is evaluated again on each read, so handlers take a ToList snapshot to count and
        /// loop over the same rows.
        /// </summary>
        private IEnumerable<Product> Selected => ProductGrid.SelectedItems.OfType<ProductRow>().Select(r => r.Product);

        private void OnNewClick(object sender, RoutedEventArgs e) => Edit(null);
        private void OnEditClick(object sender, RoutedEventArgs e) => Edit(Selected.FirstOrDefault());
        private void OnGridDoubleClick(object sender, MouseButtonEventArgs e) => Edit(Selected.FirstOrDefault());

        private void Edit(Product? product)
        {
            // Reloads the product by barcode so the editor gets the stored state. If the product
            // is no longer found, the editor opens as a new product.
            var current = product is null ? null : ProductRepository.Find(product.Barcode);
            var dlg = new ProductEditorWindow(current, isNew: current is null) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void OnLabelClick(object sender, RoutedEventArgs e)
        {
            var picked = Selected.ToList();
            if (picked.Count == 0) return;
            foreach (var p in picked) LabelQueue.Add(LabelItem.From(p));
            MessageBox.Show(Window.GetWindow(this),
                $"{picked.Count} ürün etiket kuyruğuna eklendi. Etiketler ekranından basabilirsiniz.", "Talrivo",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var picked = Selected.ToList();
            if (picked.Count == 0) return;
            if (MessageBox.Show(Window.GetWindow(this), $"{picked.Count} ürün silinsin mi?", "Talrivo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A single confirmation covers the whole batch.
            foreach (var p in picked) ProductRepository.Delete(p.Barcode);
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"talrivo-urunler-{DateTime.Now:yyyyMMdd}.csv"
            };
            // ShowDialog returns a nullable bool, and only an explicit true continues.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            // ';' ayracı — Excel'in TR sürümü noktalı virgülle açıyor.
            var sb = new System.Text.StringBuilder("barkod;ad;fiyat;eski_fiyat;stok;birim;kdv\r\n");
            // Exports every product, regardless of the search text or the low-stock filter.
            foreach (var p in ProductRepository.Search(null, int.MaxValue))
            {
                // The old price is written only when positive. A null or zero old price leaves the
                // field empty.
                sb.Append(Csv(p.Barcode)).Append(';').Append(Csv(p.Name)).Append(';')
                  .Append(Fmt.Plain(p.PriceKurus)).Append(';')
                  .Append(p.OldPriceKurus is > 0 ? Fmt.Plain(p.OldPriceKurus.Value) : "").Append(';')
                  .Append(p.Stock).Append(';').Append(p.Unit).Append(';').Append(p.VatRate).Append("\r\n");
            }
            // The byte-order mark lets Excel recognise the file as UTF-8, so Turkish characters
            // display correctly.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            MessageBox.Show(Window.GetWindow(this), "Ürünler dışa aktarıldı.", "Talrivo",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnImportClick(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv)|*.csv|Tüm dosyalar|*.*" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            int added = 0, skipped = 0;
            // The first line is always dropped as the header, even when it holds data.
            foreach (var line in File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8).Skip(1))
            {
                var f = SplitCsv(line);
                // A row needs a barcode, a name and a price that ParseTl accepts. Any other row is
                // counted as skipped.
                if (f.Count < 3 || f[0].Trim().Length == 0 || f[1].Trim().Length == 0 || Fmt.ParseTl(f[2]) is not { } price)
                { skipped++; continue; }

                // An existing barcode is updated in place, so importing an exported file
                // overwrites the matching products.
                var p = ProductRepository.Find(f[0].Trim()) ?? new Product { Barcode = f[0].Trim() };
                p.Name = f[1].Trim();
                p.PriceKurus = price;
                // When the fourth column exists, its parsed value replaces the old price, and an
                // unparseable value clears it. Only a missing column keeps the current old price.
                p.OldPriceKurus = f.Count > 3 ? Fmt.ParseTl(f[3]) : p.OldPriceKurus;
                // An unparseable stock, a unit other than kg or adet, or an unparseable VAT rate
                // leaves that field as it was.
                if (f.Count > 4 && int.TryParse(f[4].Trim(), out var s)) p.Stock = s;
                if (f.Count > 5 && f[5].Trim() is "kg" or "adet") p.Unit = f[5].Trim();
                if (f.Count > 6 && int.TryParse(f[6].Trim(), out var kdv)) p.VatRate = kdv;

                ProductRepository.Save(p);
                // New and updated products are counted together.
                added++;
            }
            MessageBox.Show(Window.GetWindow(this),
                $"{added} ürün içe aktarıldı" + (skipped > 0 ? $", {skipped} satır atlandı." : "."), "Talrivo",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Only semicolons and quotes trigger quoting, because the export separator is ';'. For
        /// example, 5" Tabak becomes "5"" Tabak".
        /// </summary>
        private static string Csv(string value) =>
            value.Contains(';') || value.Contains('"') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

        /// <summary>Tırnaklı CSV satırını ayırır (tırnak içindeki ayraç ve "" kaçışı dikkate alınır).</summary>
        private static List<string> SplitCsv(string line)
        {
            var result = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote yields one literal quote, and the index skips
                    // its second half.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else current.Append(c);
                }
                else if (c == '"') quoted = true;
                else if ((c == ',' || c == ';') && !(c == ',' && line.Contains(';'))) { result.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            // The last field is added after the loop, so an empty line yields one empty field and
            // a trailing separator yields a trailing empty field.
            result.Add(current.ToString());
            return result;
        }
    }
}
