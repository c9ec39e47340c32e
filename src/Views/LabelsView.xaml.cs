/*
 * Runs the label printing screen: scanned or picked products go into the shared LabelQueue, and
 * the view keeps the preview, counts, printer notes and print mode in step with it. Typed
 * characters that no text box has taken are redirected into the scan box, and Enter there resolves
 * the code against the catalog or asks for a suggestion before queueing it. Size and template
 * choices go through the repository and AppSettings, then Reload rebuilds the selectors under the
 * _loading flag. Print, preview and export hand the queued items to LabelPrinter, and only a
 * successful print logs a history line and empties the queue.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views
{
    public partial class LabelsView : UserControl
    {
        public LabelsView()
        {
            InitializeComponent();
            // The collections are static, so queued rows and history outlive this control and
            // every instance binds the same data.
            QueueGrid.ItemsSource = LabelQueue.Items;
            HistoryList.ItemsSource = LabelQueue.History;
            // This fires on add, remove and clear only. A change to a row's Copies is not a
            // collection change, so ChangeCopies and the double-click edit call UpdateInfo
            // themselves.
            LabelQueue.Items.CollectionChanged += (_, _) => UpdateInfo();
            ScanBox.TextChanged += (_, _) =>
                ScanHint.Visibility = ScanBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Preview events run before the focused control handles the input, which lets scanner
            // keystrokes be captured wherever focus is.
            PreviewTextInput += OnViewTextInput;
            PreviewKeyDown += OnViewKeyDown;
            Loaded += (_, _) => { Reload(); FocusScan(); };
            // Each time the view is shown again, the printer limits and info are re-read from
            // AppSettings, because nothing here caches the chosen printer.
            IsVisibleChanged += (_, _) => { if (!IsVisible) return; ApplyPrinterLimits(); UpdateInfo(); FocusScan(); };
        }

        private void FocusScan()
        {
            // Focus is queued on the dispatcher so it runs after the current event (load, dialog
            // close, click) has finished, not inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ScanBox.Focus();
                Keyboard.Focus(ScanBox);
            }));
        }

        private void OnViewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A focused TextBox keeps its own input. Otherwise the text is appended to the scan
            // box and marked handled so the original target never sees it.
            if (Keyboard.FocusedElement is TextBox || e.Text.Length == 0) return;
            ScanBox.Focus();
            ScanBox.AppendText(e.Text);
            ScanBox.CaretIndex = ScanBox.Text.Length;
            e.Handled = true;
        }

        private void OnViewKeyDown(object sender, KeyEventArgs e)
        {
            var selected = QueueGrid.SelectedItem as QueueRow;
            switch (e.Key)
            {
                case Key.Return:
                    // Enter outside a text box is swallowed; inside the scan box it is left for
                    // OnScanKeyDown.
                    if (Keyboard.FocusedElement is TextBox) break;
                    e.Handled = true;
                    break;
                // Key.Add and Key.Subtract are the numeric keypad keys, and they change copies of
                // the selected row.
                case Key.Add:
                    if (selected == null) break;
                    ChangeCopies(selected, 1);
                    e.Handled = true;
                    break;
                case Key.Subtract:
                    if (selected == null) break;
                    ChangeCopies(selected, -1);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// True while Reload replaces ItemsSource and selections, so OnTemplateChanged and
        /// OnModeChanged skip their refresh; Reload refreshes once at the end.
        /// </summary>
        private bool _loading;

        private void Reload(long? selectId = null)
        {
            _loading = true;
            var templates = LabelTemplateRepository.All();
            // Template id priority is the explicit selectId, then the current selection, then the
            // saved default.
            var selectedId = selectId ?? (TemplateBox.SelectedItem as LabelTemplate)?.Id ?? AppSettings.Current.DefaultLabelTemplateId;
            TemplateBox.ItemsSource = templates;
            // Falls back to the template flagged IsDefault, then to the first one; First throws if
            // the repository returns no templates.
            TemplateBox.SelectedItem = templates.FirstOrDefault(t => t.Id == selectedId) ?? templates.FirstOrDefault(t => t.IsDefault) ?? templates.First();
            // Mode is restored from settings only on a plain reload. UseSize passes an id after
            // setting ModeBox itself, so that choice is kept.
            if (selectId == null)
            {
                var mode = AppSettings.Current.LabelMode; // kapatıp açınca sıfırlanmasın
                // Mode items carry their mode string in Tag; an unmatched saved mode selects the
                // first item.
                ModeBox.SelectedItem = ModeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                                           .FirstOrDefault(i => (string)i.Tag == mode) ?? ModeBox.Items[0];
            }
            ApplyPrinterLimits();
            _loading = false;
            UpdatePreview();
            UpdateInfo();
        }

        /// <summary>Rulo etiket yazıcıları A4 sayfası basamaz; A4 seçeneği boşa çıkarılmasın.</summary>
        private bool CanPrintA4 => LabelPrinter.CanPrintA4(AppSettings.Current.LabelPrinter);

        /// <summary>
        /// Disables the A4 item for printers that can't print sheets. If A4 is currently selected,
        /// it switches to windows and rewrites the saved mode only when that was also a4.
        /// </summary>
        private void ApplyPrinterLimits()
        {
            var canA4 = CanPrintA4;
            ModeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>().First(i => (string)i.Tag == "a4")
                .IsEnabled = canA4;
            if (canA4 || Mode != "a4") return;

            ModeBox.SelectedItem = ModeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                .First(i => (string)i.Tag == "windows");
            var settings = AppSettings.Current;
            if (settings.LabelMode == "a4") { settings.LabelMode = "windows"; settings.Save(); }
            StatusText.Text = settings.LabelPrinter + " A4 sayfası basamaz (rulo etiket yazıcısı); her etiket ayrı basılır.";
        }

        /// <summary>
        /// Returns true, after an error sound and a status message, when the printer can't print
        /// A4; callers then stop.
        /// </summary>
        private bool RejectSheet()
        {
            if (CanPrintA4) return false;
            Sounds.Error();
            StatusText.Text = AppSettings.Current.LabelPrinter + " A4 sayfası basamaz. A4 etiket kağıdı için Yazıcılar ekranında normal bir yazıcı seçin.";
            return true;
        }

        private void OnSizesClick(object sender, RoutedEventArgs e)
        {
            // The size dialog offers sheet layouts only while already in A4 mode.
            var choice = LabelSizeDialog.Show(Window.GetWindow(this), sheets: Mode == "a4");
            if (choice != null) UseSize(choice);
        }

        private void OnSheetClick(object sender, RoutedEventArgs e)
        {
            if (RejectSheet()) return;
            var choice = LabelSizeDialog.Show(Window.GetWindow(this), sheets: true);
            if (choice != null) UseSize(choice);
        }

        private void UseSize(LabelSizeChoice choice)
        {
            // The guard is repeated here because OnSizesClick opens the dialog without checking
            // the printer first.
            if (choice.Sheet != null && RejectSheet()) return;

            // Looking up by name and size means picking the same size again reuses the existing
            // template instead of adding another.
            var template = LabelTemplateRepository.FindOrCreate(choice.Name, choice.WidthMm, choice.HeightMm);
            var settings = AppSettings.Current;

            if (choice.Sheet != null)
            {
                // The sheet layout and a4 mode are written to settings and saved before ModeBox
                // changes, so UpdateInfo later finds the layout in settings.
                choice.Sheet.ApplyTo(settings);
                settings.LabelMode = "a4";
                settings.Save();
                ModeBox.SelectedItem = ModeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>().First(i => (string)i.Tag == "a4");
                StatusText.Text = choice.Sheet.Title + " seçildi (" + choice.Sheet.Detail + "). Şablon: " + template.Name + ".";
            }
            else
            {
                // Choosing a single-label size while in A4 mode leaves sheet mode and persists
                // windows.
                if (Mode == "a4")
                {
                    settings.LabelMode = "windows";
                    settings.Save();
                    ModeBox.SelectedItem = ModeBox.Items.OfType<System.Windows.Controls.ComboBoxItem>().First(i => (string)i.Tag == "windows");
                }

                StatusText.Text = template.SizeText + " etiket seçildi. Şablon: " + template.Name + ".";
            }

            // Passing the new id selects the template and skips restoring the mode from settings.
            Reload(template.Id);
        }

        private LabelTemplate SelectedTemplate => TemplateBox.SelectedItem as LabelTemplate ?? LabelTemplateRepository.Default();

        /// <summary>
        /// With nothing selected, the mode counts as windows.
        /// </summary>
        private string Mode => (ModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "windows";

        private void UpdateInfo()
        {
            // Two rows with 3 and 2 copies show "2 ürün · 5 etiket" and a button reading "Yazdır
            // (5 etiket)"; at zero copies the button is disabled.
            var copies = LabelQueue.Items.Sum(r => r.Copies);
            QueueInfo.Text = $"{LabelQueue.Items.Count} ürün · {copies} etiket";
            PrintButton.Content = copies > 0 ? $"Yazdır ({copies} etiket)" : "Yazdır";
            PrintButton.IsEnabled = copies > 0;

            var settings = AppSettings.Current;
            PrinterInfo.Text = string.IsNullOrWhiteSpace(settings.LabelPrinter)
                ? "Etiket yazıcısı seçilmedi — Yazıcılar ekranından seçin."
                : "Yazıcı: " + settings.LabelPrinter
                  + (LabelPrinter.Rotation != 0 && Mode != "a4" ? $" · {LabelPrinter.Rotation}° döndürülmüş" : "");

            var sheet = Mode == "a4";
            SheetRow.Visibility = sheet ? Visibility.Visible : Visibility.Collapsed;
            if (sheet)
            {
                // The first predefined sheet matching the settings wins; otherwise a layout is
                // built from the settings. A note is added when the template size differs from the
                // cell size.
                var layout = LabelSizes.Sheets.FirstOrDefault(x => x.Matches(settings)) ?? SheetLayout.FromSettings(settings);
                var template = SelectedTemplate;
                SheetInfo.Text = $"{layout.Title} ({layout.Columns}×{layout.Rows})"
                    + (LabelSizes.SameSize(template.WidthMm, template.HeightMm, layout.CellWidthMm, layout.CellHeightMm)
                        ? ""
                        : "\nŞablon " + template.SizeText + "; hücreye sığdırılarak basılır.");
            }
        }

        private void UpdatePreview()
        {
            // Preview uses the selected row, then the first queued row, then a sample item, so
            // there is always something to draw.
            var item = ((QueueGrid.SelectedItem as QueueRow)?.Item)
                       ?? LabelQueue.Items.FirstOrDefault()?.Item
                       ?? LabelItem.Sample();
            // The bitmap is disposed once it has been converted to the image source.
            using (var bitmap = LabelRenderer.Preview(SelectedTemplate, item, pxPerMm: 10, showFrame: true))
                PreviewImage.Source = BarcodeImages.ToBitmapSource(bitmap);
        }

        private void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            UpdatePreview();
            UpdateInfo();
        }

        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            UpdateInfo();
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

        private void OnScanKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // The box is cleared before the lookup starts, and the task is not awaited, so the key
            // handler returns at once.
            var code = ScanBox.Text.Trim();
            ScanBox.Clear();
            _ = AddCodeAsync(code);
        }

        private bool _busy;

        private async Task AddCodeAsync(string code)
        {
            // _busy is set only around the awaited suggestion lookup, so codes entered during it
            // are dropped; a catalog hit finishes synchronously.
            if (code.Length == 0 || _busy) return;

            // When ScanGuard refuses a quick repeat, nothing is queued, and the status points to
            // the + key for more copies.
            if (!ScanGuard.Accept(code))
            {
                StatusText.Text = code + " hemen tekrar okundu, ikinci okuma sayılmadı. Etiket sayısını + tuşuyla artırın.";
                return;
            }

            // A catalog hit queues one copy; LabelQueue.Add merges it into an existing row with
            // the same barcode.
            var match = CatalogService.Resolve(code);
            if (match != null)
            {
                Sounds.ScanOk();
                AddToQueue(LabelItem.From(match.Product, 1), match.Product.Name + " eklendi.");
                return;
            }

            _busy = true;
            try
            {
                Sounds.ScanNew();
                var suggestion = await CatalogService.SuggestAsync(code);
                // An unknown code gets the suggested name or "Barkod " plus the code, and price 0
                // when there is no suggestion.
                var item = new LabelItem
                {
                    Barcode = code,
                    Name = string.IsNullOrWhiteSpace(suggestion?.Name) ? "Barkod " + code : suggestion.Name,
                    PriceKurus = suggestion?.PriceKurus ?? 0
                };
                AddToQueue(item, suggestion == null
                    ? code + " kuyruğa eklendi (katalogda yok). Adını Ürünler'den yazabilirsiniz."
                    : suggestion.Name + " kuyruğa eklendi.");
            }
            finally
            {
                // Runs even if SuggestAsync throws, so scanning is not left blocked.
                _busy = false;
                FocusScan();
            }
        }

        private void AddToQueue(LabelItem item, string status)
        {
            LabelQueue.Add(item);
            // The item may have been merged into an older row, so the row is found by reference or
            // by barcode; LastOrDefault picks the newest match.
            QueueGrid.SelectedItem = LabelQueue.Items.LastOrDefault(r =>
                ReferenceEquals(r.Item, item) || (item.Barcode.Length > 0 && r.Barcode == item.Barcode));
            if (QueueGrid.SelectedItem != null) QueueGrid.ScrollIntoView(QueueGrid.SelectedItem);
            StatusText.Text = status;
            UpdatePreview();
            UpdateInfo();
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            var product = Dialogs.PickProduct(Window.GetWindow(this));
            if (product != null) AddToQueue(LabelItem.From(product, 1), product.Name + " eklendi.");
            FocusScan();
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because removing rows changes SelectedItems during the
            // loop.
            foreach (var row in QueueGrid.SelectedItems.OfType<QueueRow>().ToList())
                LabelQueue.Items.Remove(row);
            FocusScan();
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            LabelQueue.Items.Clear();
            FocusScan();
        }

        /// <summary>
        /// The +/- buttons carry their row in Tag; a missing row is ignored by ChangeCopies.
        /// </summary>
        private void OnCopiesMinus(object sender, RoutedEventArgs e) => ChangeCopies((sender as FrameworkElement)?.Tag as QueueRow, -1);

        private void OnCopiesPlus(object sender, RoutedEventArgs e) => ChangeCopies((sender as FrameworkElement)?.Tag as QueueRow, 1);

        private void ChangeCopies(QueueRow row, int delta)
        {
            if (row == null) return;
            // Going below one removes the row, so a row with 1 copy and delta -1 disappears
            // instead of showing 0.
            if (row.Copies + delta < 1) LabelQueue.Items.Remove(row);
            else row.Copies += delta;
            UpdateInfo();
        }

        private void OnQueueDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on buttons inside a row, such as the copy buttons, are ignored, and so
            // are clicks outside a data row.
            if (VisualTree.Ancestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource) != null
                || !(VisualTree.Ancestor<DataGridRow>(e.OriginalSource)?.Item is QueueRow row)) return;

            var input = Dialogs.Prompt(Window.GetWindow(this), "Etiket adedi", row.Name, row.Copies.ToString());
            // Only a positive whole number is applied; cancel or invalid input leaves the count
            // unchanged.
            if (int.TryParse(input?.Trim(), out var copies) && copies > 0)
            {
                row.Copies = copies;
                UpdateInfo();
            }
            FocusScan();
        }

        private void OnQueueKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            // Delete removes every selected row, the same way the remove button does.
            OnRemoveClick(sender, e);
            e.Handled = true;
        }

        private void OnPreviewClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty queue previews a single sample label.
                var items = LabelQueue.Items.Count > 0
                    ? LabelQueue.Items.Select(r => r.Item).ToList()
                    : new System.Collections.Generic.List<LabelItem> { LabelItem.Sample() };
                // zpl mode is previewed as windows; export below does the same.
                LabelPrinter.Preview(items, SelectedTemplate, Mode == "zpl" ? "windows" : Mode);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Önizleme açılamadı: " + ex.Message;
            }
            FocusScan();
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            var items = LabelQueue.Items.Count > 0
                ? LabelQueue.Items.Select(r => r.Item).ToList()
                : new System.Collections.Generic.List<LabelItem> { LabelItem.Sample() };

            // The suggested file name carries a date-time stamp, and a null path means the user
            // cancelled.
            var path = PrintExport.AskPath("Etiketleri kaydet", "talrivo-etiket-" + System.DateTime.Now.ToString("yyyyMMdd-HHmm"), preferPdf: true);
            if (path == null) return;

            try
            {
                var mode = Mode == "zpl" ? "windows" : Mode;
                LabelPrinter.Export(items, SelectedTemplate, path, mode);
                StatusText.Text = "Kaydedildi: " + path;
            }
            catch (Exception ex)
            {
                Sounds.Error();
                StatusText.Text = "Kaydedilemedi: " + ex.Message;
            }
            FocusScan();
        }

        private void OnPrintClick(object sender, RoutedEventArgs e)
        {
            var items = LabelQueue.Items.Select(r => r.Item).ToList();
            if (items.Count == 0) return;

            try
            {
                // Print receives the mode unchanged, including zpl, and the count it returns is
                // what gets logged and shown.
                var count = LabelPrinter.Print(items, SelectedTemplate, Mode);
                LabelQueue.Log($"{count} etiket basıldı ({SelectedTemplate.Name})");
                // The queue is cleared only after a successful print; on an exception the rows
                // stay for another try.
                LabelQueue.Items.Clear();
                StatusText.Text = $"{count} etiket yazıcıya gönderildi.";
            }
            catch (Exception ex)
            {
                Sounds.Error();
                StatusText.Text = "Yazdırılamadı: " + ex.Message;
            }
            FocusScan();
        }
    }
}
