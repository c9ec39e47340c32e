/*
 * Backs the printer settings screen. It loads AppSettings.Current into the receipt and label
 * controls, keeps a sample receipt preview and a label orientation preview in step with the form,
 * and writes the form back only through Collect and SaveForm. Receipt controls feed a restartable
 * 300 ms timer that redraws the preview from a copy of the settings, so edits never reach the live
 * settings until they are saved. The _loading flag silences change handlers while Load or
 * OnSizesClick set controls from code. Every test, export and preview button first saves the form,
 * then runs its printer call inside Try, which shows either the given success text or the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Microsoft.Win32;

namespace Talrivo.Desktop.Views
{
    /// <summary>
    /// Fiş ve etiket yazıcısı ayarları ve testleri.
    /// </summary>
    public partial class PrintersView : UserControl
    {
        /// <summary>
        /// True while controls are being set from code. QueueReceiptPreview, OnLabelSetupChanged
        /// and OnPresetChanged return early while it is set, so filling the form does not trigger
        /// redraws, limit checks or preset fills.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Fiş önizlemesi her tuş vuruşunda değil, kısa bir beklemeden sonra yenilenir.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _receiptPreviewDelay
            = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };

        /// <summary>
        /// Wires the receipt controls to the delayed preview in code. AutoPrintBox and DrawerBox
        /// are left out, so toggling them queues no redraw. The first Load runs on Loaded, after
        /// InitializeComponent has created the named controls.
        /// </summary>
        public PrintersView()
        {
            InitializeComponent();
            // One-shot tick: stopping first means the timer fires once per burst of edits, not
            // every 300 ms.
            _receiptPreviewDelay.Tick += (_, _) =>
            {
                _receiptPreviewDelay.Stop();
                UpdateReceiptPreview();
            };
            foreach (ComboBox box in new[] { ReceiptPrinterBox, ReceiptModeBox, PaperBox, CodeKindBox, EscPosStyleBox })
            {
                box.SelectionChanged += (_, _) => QueueReceiptPreview();
            }
            foreach (CheckBox box in new[] { AsciiBox, VatBox, LogoBox })
            {
                box.Checked += (_, _) => QueueReceiptPreview();
                box.Unchecked += (_, _) => QueueReceiptPreview();
            }
            foreach (TextBox box in new[] { CodePageBox, CodePageCmdBox, LogoPathBox, CodeTextBox, CodeCaptionBox, HeaderBox, FooterBox })
            {
                box.TextChanged += (_, _) => QueueReceiptPreview();
            }
            // Loaded can fire again when the view is shown again, so Load reruns and re-reads the
            // settings and the printer list.
            Loaded += (_, _) => Load();
        }

        private void QueueReceiptPreview()
        {
            // Restarting the timer moves the redraw to 300 ms after the latest change. For
            // example, three keystrokes 100 ms apart give a single render about 300 ms after the
            // third.
            if (_loading) return;
            _receiptPreviewDelay.Stop();
            _receiptPreviewDelay.Start();
        }

        // ---------- fiş önizlemesi ----------

        /// <summary>
        /// Formdaki güncel ayarlarla örnek fişin önizlemesini çizer.
        /// </summary>
        private void UpdateReceiptPreview()
        {
            // A missing or untagged selection falls back to the sale code kind.
            var kind = TagOf(CodeKindBox) ?? ReceiptCodes.Sale;

            // Only WhatsApp and link codes take extra text, so the text panel is shown just for
            // those two.
            var code = kind == ReceiptCodes.WhatsApp || kind == ReceiptCodes.Link;
            CodeTextPanel.Visibility = code ? Visibility.Visible : Visibility.Collapsed;
            CodeTextLabel.Text = kind == ReceiptCodes.WhatsApp
                ? "WhatsApp numarası (boş = market telefonu)"
                : "Bağlantı (ör. instagram.com/marketim)";

            // Renders from a copy, so half-typed values reach the preview but not
            // AppSettings.Current. The live settings change only in Collect.
            var previewSettings = AppSettings.Current.Copy();
            ApplyReceiptForm(previewSettings);
            EscPosPanel.Visibility = previewSettings.ReceiptMode == "escpos"
                ? Visibility.Visible : Visibility.Collapsed;

            // Kod sayfası ayarları yalnızca metin stilinde gerekir.
            CodePagePanel.Visibility = previewSettings.EscPosRaster ? Visibility.Collapsed : Visibility.Visible;

            try
            {
                // The bitmap is disposed when the try block ends; only the source converted from
                // it stays on screen.
                using var bitmap = ReceiptPrinter.Render(
                    ReceiptPrinter.SampleSale(), previewSettings, false);
                ReceiptPreviewImage.Source = BarcodeImages.ToBitmapSource(bitmap);

                // Picks the note by mode. Any mode other than "escpos" counts as the Windows
                // driver, where paper up to 80 mm is a roll and anything wider is A4. In ESC/POS
                // text style the line is 32 characters for paper up to 58 mm and 48 above, so 58
                // mm gives 32 and 80 mm gives 48.
                ReceiptPreviewNote.Text = previewSettings.ReceiptMode != "escpos"
                    ? previewSettings.ReceiptPaperMm <= 80
                        ? $"Windows sürücüsü · {previewSettings.ReceiptPaperMm} mm rulo · Türkçe harfler görüntü olarak basılır"
                        : "Windows sürücüsü · A4"
                    : previewSettings.EscPosRaster
                        ? $"ESC/POS · görüntü olarak · {previewSettings.ReceiptPaperMm} mm · Türkçe harfler her yazıcıda doğru"
                        : $"ESC/POS · yazı · {(previewSettings.ReceiptPaperMm <= 58 ? 32 : 48)} karakter satır"
                          + (previewSettings.EscPosAsciiOnly
                              ? " · Türkçe harfler sadeleşir"
                              : " · harfler yanlışsa Test ile tablo numarasını bulun");

                // A null from ReceiptCodes.For for a WhatsApp code is taken as no usable number,
                // so a hint is appended under the mode note.
                if (kind == ReceiptCodes.WhatsApp && ReceiptCodes.For(previewSettings, null) == null)
                {
                    ReceiptPreviewNote.Text += "\nWhatsApp numarası yok: market telefonunu girin veya numara yazın.";
                }
                if (kind == ReceiptCodes.Link && previewSettings.ReceiptCodeText.Trim().Length == 0)
                {
                    ReceiptPreviewNote.Text += "\nKarekod için bir bağlantı yazın.";
                }
            }
            catch (Exception ex)
            {
                // Any render failure clears the image and shows the exception text instead of
                // leaving an outdated preview.
                ReceiptPreviewImage.Source = null;
                ReceiptPreviewNote.Text = "Önizleme çizilemedi: " + ex.Message;
            }
        }

        private void ApplyReceiptForm(AppSettings s)
        {
            // Copies every receipt field from the form onto s. It is shared by the preview, which
            // passes a copy, and by Collect, which passes the live settings.
            s.ReceiptPrinter = ReceiptPrinterBox.SelectedItem as string;
            // Untagged selections fall back: the mode to "windows" and the paper to 80 mm.
            s.ReceiptMode = TagOf(ReceiptModeBox) ?? "windows";
            s.ReceiptPaperMm = int.TryParse(TagOf(PaperBox), out var paper) ? paper : 80;
            // Any style tag other than "text", including no selection, means raster printing.
            s.EscPosRaster = TagOf(EscPosStyleBox) != "text";
            // The code page numbers are overwritten only when they parse as invariant integers, so
            // a half-typed value keeps the earlier number in the preview. Collect rejects such
            // text before it gets here.
            if (TryInt(CodePageBox.Text, out var page)) s.EscPosCodePage = page;
            if (TryInt(CodePageCmdBox.Text, out var pageCmd)) s.EscPosCodePageCommand = pageCmd;
            s.EscPosAsciiOnly = AsciiBox.IsChecked == true;
            s.ReceiptAutoPrint = AutoPrintBox.IsChecked == true;
            s.ReceiptShowVat = VatBox.IsChecked == true;
            s.ReceiptShowLogo = LogoBox.IsChecked == true;
            s.CashDrawerKick = DrawerBox.IsChecked == true;
            s.ReceiptLogoPath = LogoPathBox.Text.Trim();
            s.ReceiptCode = TagOf(CodeKindBox) ?? ReceiptCodes.Sale;
            s.ReceiptCodeText = CodeTextBox.Text.Trim();
            s.ReceiptCodeCaption = CodeCaptionBox.Text.Trim();
            s.ReceiptHeader = HeaderBox.Text.Trim();
            s.ReceiptFooter = FooterBox.Text.Trim();
        }

        // ---------- yükleme ----------

        private void Load()
        {
            // Sets _loading for the whole fill, so the assignments below neither queue a redraw
            // nor run the label checks against half-set controls.
            _loading = true;
            var s = AppSettings.Current;

            FillPrinterBoxes(s.ReceiptPrinter, s.LabelPrinter);

            SelectByTag(ReceiptModeBox, s.ReceiptMode);
            // Paper, DPI and rotation are matched by invariant text tags, so 80 becomes "80". A
            // value with no matching item selects the first item through SelectByTag.
            SelectByTag(PaperBox, s.ReceiptPaperMm.ToString(CultureInfo.InvariantCulture));
            SelectByTag(EscPosStyleBox, s.EscPosRaster ? "raster" : "text");
            CodePageBox.Text = s.EscPosCodePage.ToString(CultureInfo.InvariantCulture);
            CodePageCmdBox.Text = s.EscPosCodePageCommand.ToString(CultureInfo.InvariantCulture);
            AsciiBox.IsChecked = s.EscPosAsciiOnly;
            AutoPrintBox.IsChecked = s.ReceiptAutoPrint;
            VatBox.IsChecked = s.ReceiptShowVat;
            LogoBox.IsChecked = s.ReceiptShowLogo;
            DrawerBox.IsChecked = s.CashDrawerKick;
            LogoPathBox.Text = s.ReceiptLogoPath;
            SelectByTag(CodeKindBox, s.ReceiptCode);
            CodeTextBox.Text = s.ReceiptCodeText;
            CodeCaptionBox.Text = s.ReceiptCodeCaption;
            HeaderBox.Text = s.ReceiptHeader;
            FooterBox.Text = s.ReceiptFooter;

            LabelNoteBox.Text = s.LabelNote;
            SelectByTag(LabelModeBox, s.LabelMode);
            SelectByTag(DpiBox, s.LabelDpi.ToString(CultureInfo.InvariantCulture));
            // Rotation is read from LabelPrinter.Rotation, not from the settings object.
            SelectByTag(RotationBox, LabelPrinter.Rotation.ToString(CultureInfo.InvariantCulture));

            var templates = LabelTemplateRepository.All();
            TemplateBox.ItemsSource = templates;
            // The template choice falls back from the saved id to the template marked default,
            // then to the first one. With no templates nothing is selected, and UpdateOrientation
            // draws nothing.
            TemplateBox.SelectedItem = templates.FirstOrDefault(t => t.Id == s.DefaultLabelTemplateId)
                                       ?? templates.FirstOrDefault(t => t.IsDefault)
                                       ?? templates.FirstOrDefault();

            // Grid values are shown in the current culture, so 63.5 appears as "63,5" under a
            // comma culture. TryMm accepts either separator when reading them back.
            ColsBox.Text = s.GridColumns.ToString(CultureInfo.CurrentCulture);
            RowsBox.Text = s.GridRows.ToString(CultureInfo.CurrentCulture);
            CellWBox.Text = Mm(s.GridCellWidthMm);
            CellHBox.Text = Mm(s.GridCellHeightMm);
            TopBox.Text = Mm(s.GridMarginTopMm);
            LeftBox.Text = Mm(s.GridMarginLeftMm);
            GapXBox.Text = Mm(s.GridGapXmm);
            GapYBox.Text = Mm(s.GridGapYmm);

            // Rebuilt on every Load. Item 0 is an untagged placeholder that OnPresetChanged
            // ignores.
            PresetBox.Items.Clear();
            PresetBox.Items.Add(new ComboBoxItem { Content = "Hazır ölçü seçin…" });
            foreach (var sheet in LabelSizes.Sheets)
            {
                PresetBox.Items.Add(new ComboBoxItem { Content = $"{sheet.Title}  ·  {sheet.Detail}", Tag = sheet });
            }
            // Selects the sheet whose Matches accepts the current settings, or the placeholder
            // when none does. _loading is still set, so this does not refill the fields.
            PresetBox.SelectedItem = PresetBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag is SheetLayout sheet && sheet.Matches(s)) ?? PresetBox.Items[0];

            // Writes only when the text is empty, so a message from an earlier action survives a
            // reload.
            if (string.IsNullOrEmpty(StatusText.Text))
            {
                StatusText.Text = ReceiptPrinterBox.Items.Count == 0
                    ? "Bu bilgisayarda kurulu yazıcı bulunamadı." : "";
            }
            // The flag is cleared before these calls. ApplyPrinterLimits with persist true saves a
            // forced switch away from A4 at once, and the preview is drawn directly rather than
            // through the timer.
            _loading = false;
            ApplyPrinterLimits(persist: true);
            UpdateOrientation();
            UpdateReceiptPreview();
        }

        /// <summary>
        /// Etiket yazıcısı, yöntem, şablon veya yön değiştiğinde çalışır.
        /// </summary>
        private void OnLabelSetupChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unlike in Load, a forced switch away from A4 here stays unsaved until Save is
            // pressed.
            if (_loading) return;
            ApplyPrinterLimits(persist: false);
            UpdateOrientation();
        }

        /// <summary>
        /// Seçilen yazıcı A4 basamıyorsa (rulo etiket yazıcısı) A4 yöntemi kapatılır ve seçiliyse
        /// yöntem "Windows sürücüsü"ne çevrilir; <paramref name="persist"/> ise bu hemen kaydedilir.
        /// </summary>
        private void ApplyPrinterLimits(bool persist)
        {
            var printer = LabelPrinterBox.SelectedItem as string;
            var canA4 = LabelPrinter.CanPrintA4(printer);

            // Requires LabelModeBox to hold a ComboBoxItem tagged "a4", because First throws
            // otherwise. The item is disabled rather than removed, so picking a capable printer
            // enables it again.
            var a4Item = LabelModeBox.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag == "a4");
            a4Item.IsEnabled = canA4;
            RollNote.Visibility = canA4 ? Visibility.Collapsed : Visibility.Visible;

            // For example, a roll printer with mode "a4" is switched to "windows" and StatusText
            // says so. A roll printer already on "windows" only gets the disabled item and the
            // roll note.
            if (!canA4 && TagOf(LabelModeBox) == "a4")
            {
                SelectByTag(LabelModeBox, "windows");
                StatusText.Text = $"{printer} A4 sayfası basamaz (rulo etiket yazıcısı); "
                                  + "yöntem \"Etiket yazıcısı — Windows sürücüsü\" yapıldı.";
                if (persist)
                {
                    AppSettings.Current.LabelMode = "windows";
                    AppSettings.Current.Save();
                    StatusText.Text += " Kaydedildi.";
                }
            }

            // Read after the possible switch, so the sheet fields hide as soon as A4 is left.
            SheetPanel.Visibility = TagOf(LabelModeBox) == "a4" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A missing or unparseable tag counts as 0 before NormalizeRotation.
        /// </summary>
        private int SelectedRotation =>
            LabelPrinter.NormalizeRotation(int.TryParse(TagOf(RotationBox), out var value) ? value : 0);

        /// <summary>
        /// Etiketin yazıcıdaki yönünü ve yazıcıya giden sayfa ölçüsünü, sürücünün kabul ettiği
        /// ölçüyle birlikte gösterir.
        /// </summary>
        private void UpdateOrientation()
        {
            // Returns without touching the image or the text when no template is selected.
            if (TemplateBox.SelectedItem is not LabelTemplate template) return;
            var rotation = SelectedRotation;

            using (var image = LabelRenderer.PreviewOnPrinter(template, LabelItem.Sample(), rotation))
            {
                OrientationImage.Source = BarcodeImages.ToBitmapSource(image);
            }

            // Width and height here are the page sent to the printer; the driver check below
            // compares against them.
            var (width, height) = LabelPrinter.PageSize(template, rotation);
            var notes = new List<string>
            {
                $"Etiket {template.SizeText}; yazıcıya giden sayfa {LabelSizes.SizeText(width, height)}.",
                "Koyu şerit yazıcı kafasıdır, etiket aşağı doğru çıkar.",
            };

            // ZPL gets no driver note, and A4 notes that the rotation is not used. Every other
            // mode asks the driver which page it would actually use.
            switch (TagOf(LabelModeBox))
            {
                case "a4":
                    notes.Add("A4 kağıdına dizerken bu ayar kullanılmaz.");
                    break;
                case "zpl":
                    break;
                default:
                    if (LabelPrinterBox.SelectedItem is string name)
                    {
                        var driver = LabelPrinter.DriverPage(name, width, height);
                        // A null result from DriverPage adds no note.
                        if (driver is { } actual)
                        {
                            var actualText = LabelSizes.SizeText(
                                Math.Round(actual.W, 1), Math.Round(actual.H, 1));
                            // Both sides must be within 1 mm. For example, asking for 50 × 30 and
                            // getting 50.4 × 30 is accepted, while getting 48 × 30 gives the
                            // warning. The size shown is rounded to 0.1 mm.
                            notes.Add(Math.Abs(actual.W - width) < 1 && Math.Abs(actual.H - height) < 1
                                ? $"Sürücü bu sayfayı kabul ediyor ({actualText})."
                                : $"Uyarı: sürücü sayfayı {actualText} yapıyor; yazıcı bu genişliği "
                                  + "basamıyor olabilir. Etiket yan takılıysa 90° döndürün.");
                        }
                    }
                    break;
            }

            notes.Add("Yazı yan ya da ters çıkıyorsa yönü değiştirip Test etiketi basın.");
            OrientationText.Text = string.Join("\n", notes);
        }

        private void FillPrinterBoxes(string? keepReceipt, string? keepLabel)
        {
            // Sorted by name; both boxes get the same list instance.
            var printers = PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(p => p).ToList();

            ReceiptPrinterBox.ItemsSource = printers;
            // Reselects the kept name while it is still installed; otherwise the assignment falls
            // back to the box's current SelectedItem.
            ReceiptPrinterBox.SelectedItem = printers.FirstOrDefault(p => p == keepReceipt)
                                             ?? ReceiptPrinterBox.SelectedItem;

            LabelPrinterBox.ItemsSource = printers;
            LabelPrinterBox.SelectedItem = printers.FirstOrDefault(p => p == keepLabel)
                                           ?? LabelPrinterBox.SelectedItem;
        }

        private void OnRefreshPrinters(object sender, RoutedEventArgs e)
        {
            // Passes the current selections, so a refresh keeps them while those printers remain
            // installed.
            FillPrinterBoxes(ReceiptPrinterBox.SelectedItem as string, LabelPrinterBox.SelectedItem as string);
            var count = ReceiptPrinterBox.Items.Count;
            StatusText.Text = count == 0
                ? "Kurulu yazıcı bulunamadı. Windows'a yazıcı ekleyip tekrar Yenile'ye basın."
                : $"{count} yazıcı bulundu.";
        }

        // ---------- toplama / kaydetme ----------

        /// <returns>Hata iletisi (tamamsa null).</returns>
        private string? Collect()
        {
            // Validates every numeric field before writing anything, so a rejected form leaves
            // AppSettings.Current unchanged. On success it fills the live settings but does not
            // save them; SaveForm does that.
            var s = AppSettings.Current;

            // The parsed values are discarded here, because ApplyReceiptForm parses these fields
            // again.
            if (!TryInt(CodePageBox.Text, out _) || !TryInt(CodePageCmdBox.Text, out _))
                return "Kod sayfası alanları sayı olmalı.";
            // Columns and rows must be whole numbers of at least 1.
            if (!TryInt(ColsBox.Text, out var cols) || !TryInt(RowsBox.Text, out var rows) || cols < 1 || rows < 1)
                return "A4 sütun ve satır sayısı en az 1 olmalı.";
            // Cell sizes must be above 0. Margins and gaps may be 0, since TryMm already rejects
            // negatives. Both "63,5" and "63.5" read as 63.5.
            if (!TryMm(CellWBox.Text, out var cw) || !TryMm(CellHBox.Text, out var ch) || cw <= 0 || ch <= 0
                || !TryMm(TopBox.Text, out var top) || !TryMm(LeftBox.Text, out var left)
                || !TryMm(GapXBox.Text, out var gx) || !TryMm(GapYBox.Text, out var gy))
                return "A4 ölçüleri mm cinsinden sayı olmalı (ör. 63,5).";

            ApplyReceiptForm(s);

            s.LabelNote = LabelNoteBox.Text.Trim();
            s.LabelPrinter = LabelPrinterBox.SelectedItem as string;
            s.LabelMode = TagOf(LabelModeBox) ?? "windows";
            // An untagged DPI choice falls back to 203.
            s.LabelDpi = int.TryParse(TagOf(DpiBox), out var dpi) ? dpi : 203;
            s.LabelRotation = SelectedRotation;
            if (TemplateBox.SelectedItem is LabelTemplate template)
            {
                s.DefaultLabelTemplateId = template.Id;
                // The repository's default template is changed here, before AppSettings.Save runs
                // in SaveForm.
                LabelTemplateRepository.SetDefault(template.Id);
            }

            s.GridColumns = cols;
            s.GridRows = rows;
            s.GridCellWidthMm = cw;
            s.GridCellHeightMm = ch;
            s.GridMarginTopMm = top;
            s.GridMarginLeftMm = left;
            s.GridGapXmm = gx;
            s.GridGapYmm = gy;
            return null;
        }

        private bool SaveForm()
        {
            // On failure it plays a sound, shows the error and returns false, so callers stop
            // before printing. On success it saves the settings and leaves the message to the
            // caller.
            var error = Collect();
            if (error != null)
            {
                Sounds.Error();
                StatusText.Text = error;
                return false;
            }

            AppSettings.Current.Save();
            return true;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (SaveForm()) StatusText.Text = "Yazıcı ayarları kaydedildi.";
        }

        // ---------- testler ----------

        private void OnTestReceipt(object sender, RoutedEventArgs e)
        {
            Try("Test fişi gönderildi.", () =>
            {
                // Saving first makes the form values the saved settings before the ReceiptPrinter
                // call. Returning false keeps the validation error in StatusText instead of the
                // success text.
                if (!SaveForm()) return false;
                ReceiptPrinter.PrintTest();
                return true;
            });
        }

        private void OnPreviewReceipt(object sender, RoutedEventArgs e)
        {
            // A null success text leaves StatusText as it was after a preview.
            Try(null, () =>
            {
                if (!SaveForm()) return false;
                ReceiptPrinter.Preview(ReceiptPrinter.SampleSale());
                return true;
            });
        }

        private void OnOpenDrawer(object sender, RoutedEventArgs e)
        {
            Try("Çekmece açma komutu gönderildi.", () =>
            {
                if (!SaveForm()) return false;
                ReceiptPrinter.OpenDrawer();
                return true;
            });
        }

        private void OnCodePageTest(object sender, RoutedEventArgs e)
        {
            Try("Kod sayfası testi gönderildi. Harfleri doğru olan satırın numarasını "
                + "'ESC t komut no' alanına yazıp kaydedin.", () =>
            {
                if (!SaveForm()) return false;
                ReceiptPrinter.PrintCodePageTest(AppSettings.Current);
                return true;
            });
        }

        private void OnTestLabel(object sender, RoutedEventArgs e)
        {
            Try("Test etiketi gönderildi.", () =>
            {
                if (!SaveForm()) return false;
                // CurrentTemplate falls back to the repository default when no template is
                // selected.
                LabelPrinter.Print(new[] { LabelItem.Sample() }, CurrentTemplate(), null);
                return true;
            });
        }

        // ---------- dışa aktar / önizleme / logo / hazır etiket ölçüsü ----------

        private void OnPickLogo(object sender, RoutedEventArgs e)
        {
            // Only fills the path box; its TextChanged handler then queues a preview, and nothing
            // is saved until Save.
            var dialog = new OpenFileDialog { Filter = "Görsel|*.png;*.jpg;*.jpeg;*.bmp|Tüm dosyalar|*.*" };
            if (dialog.ShowDialog() == true)
            {
                LogoPathBox.Text = dialog.FileName;
            }
        }

        private void OnExportReceipt(object sender, RoutedEventArgs e)
        {
            Try("Fiş kaydedildi.", () =>
            {
                if (!SaveForm()) return false;
                // The suggested name carries the local date and time to the minute. A cancelled
                // dialog returns null, and the action ends with no message.
                var path = PrintExport.AskPath("Fişi kaydet",
                    $"talrivo-fis-{DateTime.Now:yyyyMMdd-HHmm}", preferPdf: true);
                if (path == null) return false;
                ReceiptPrinter.Export(ReceiptPrinter.SampleSale(), path);
                return true;
            });
        }

        private void OnExportLabel(object sender, RoutedEventArgs e)
        {
            Try("Etiket kaydedildi.", () =>
            {
                if (!SaveForm()) return false;
                var path = PrintExport.AskPath("Etiketi kaydet",
                    $"talrivo-etiket-{DateTime.Now:yyyyMMdd-HHmm}", preferPdf: true);
                if (path == null) return false;
                // ZPL mode is exported through the Windows driver path. In A4 mode the copies fill
                // one sheet, so 3 columns × 7 rows give 21 labels; otherwise a single label is
                // exported.
                var mode = AppSettings.Current.LabelMode == "zpl" ? "windows" : AppSettings.Current.LabelMode;
                var item = LabelItem.Sample();
                item.Copies = mode == "a4"
                    ? Math.Max(1, AppSettings.Current.GridColumns * AppSettings.Current.GridRows)
                    : 1;
                LabelPrinter.Export(new[] { item }, CurrentTemplate(), path, mode);
                return true;
            });
        }

        private void OnPreviewLabel(object sender, RoutedEventArgs e)
        {
            Try(null, () =>
            {
                if (!SaveForm()) return false;
                // Same mode mapping and copy count as the export, with the count floored at 1.
                var mode = AppSettings.Current.LabelMode == "zpl" ? "windows" : AppSettings.Current.LabelMode;
                var copies = mode == "a4"
                    ? AppSettings.Current.GridColumns * AppSettings.Current.GridRows : 1;
                var item = LabelItem.Sample();
                item.Copies = Math.Max(1, copies);
                LabelPrinter.Preview(new[] { item }, CurrentTemplate(), mode);
                return true;
            });
        }

        private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the placeholder, which has no SheetLayout tag, and any change made while
            // _loading is set. The filled fields are not saved.
            if (_loading || PresetBox.SelectedItem is not ComboBoxItem { Tag: SheetLayout sheet }) return;
            var template = FillSheet(sheet);
            StatusText.Text = $"{sheet.Title} dolduruldu, şablon: {template.Name}. Kaydet'e basmayı unutmayın.";
        }

        /// <summary>
        /// Ölçü seçme penceresi: tek etiket ölçüsü seçilirse o ölçüde şablon bulunur ya da oluşturulur;
        /// A4 etiket kağıdı seçilirse sütun, satır ve boşluklar kâğıdın ölçülerine göre doldurulur.
        /// </summary>
        private void OnSizesClick(object sender, RoutedEventArgs e)
        {
            // The dialog is told whether the current mode is A4; a null choice means it was
            // cancelled.
            var choice = LabelSizeDialog.Show(Window.GetWindow(this),
                TagOf(LabelModeBox) == "a4");
            if (choice == null) return;

            // A sheet choice needs a printer that can print A4; otherwise nothing changes and an
            // error is shown.
            if (choice.Sheet is { } sheet)
            {
                var printer = LabelPrinterBox.SelectedItem as string;
                if (!LabelPrinter.CanPrintA4(printer))
                {
                    Sounds.Error();
                    StatusText.Text = $"{printer} A4 sayfası basamaz. A4 etiket kağıdı için "
                                      + "önce normal bir yazıcı seçin.";
                    return;
                }

                // _loading is raised around this selection so OnPresetChanged does not run
                // FillSheet a second time. The match is by reference, so a sheet that is not an
                // instance from LabelSizes.Sheets selects the placeholder.
                _loading = true;
                PresetBox.SelectedItem = PresetBox.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag == sheet) ?? PresetBox.Items[0];
                _loading = false;
                var template = FillSheet(sheet);
                StatusText.Text = $"{sheet.Title} seçildi, şablon: {template.Name}. Kaydet'e basın.";
                return;
            }

            // The name is used with the null-forgiving operator, so a single-size choice must
            // carry a name.
            var single = LabelTemplateRepository.FindOrCreate(choice.Name!, choice.WidthMm, choice.HeightMm);
            SelectTemplate(single.Id);
            if (TagOf(LabelModeBox) == "a4")  // tek etiket ölçüsü — A4 tipi olduğu gibi kalmaz
            {
                SelectByTag(LabelModeBox, "windows");
            }
            StatusText.Text = $"{single.SizeText} etiket seçildi, şablon: {single.Name}. Kaydet'e basın.";
        }

        /// <summary>A4 kağıdının ölçülerini alanlara yazar ve ona uygun şablonu seçili olarak döner.</summary>
        private LabelTemplate FillSheet(SheetLayout sheet)
        {
            // Writes the sheet into the grid fields with the same formatting as Load, switches the
            // mode to A4, then selects a template sized to one cell. Nothing is saved here.
            ColsBox.Text = sheet.Columns.ToString(CultureInfo.CurrentCulture);
            RowsBox.Text = sheet.Rows.ToString(CultureInfo.CurrentCulture);
            CellWBox.Text = Mm(sheet.CellWidthMm);
            CellHBox.Text = Mm(sheet.CellHeightMm);
            TopBox.Text = Mm(sheet.MarginTopMm);
            LeftBox.Text = Mm(sheet.MarginLeftMm);
            GapXBox.Text = Mm(sheet.GapXmm);
            GapYBox.Text = Mm(sheet.GapYmm);
            SelectByTag(LabelModeBox, "a4");  // = A4 etiket tipi
            var template = LabelTemplateRepository.FindOrCreate(
                sheet.TemplateName, sheet.CellWidthMm, sheet.CellHeightMm);
            SelectTemplate(template.Id);
            return template;
        }

        private void SelectTemplate(long id)
        {
            // Reloads the list from the repository so a template just made by FindOrCreate is in
            // it. An unknown id selects the first template.
            var templates = LabelTemplateRepository.All();
            TemplateBox.ItemsSource = templates;
            TemplateBox.SelectedItem = templates.FirstOrDefault(t => t.Id == id) ?? templates.FirstOrDefault();
        }

        private void Try(string? success, Func<bool> action)
        {
            try
            {
                // The message shows only when the action returns true and a text is given. False
                // means the action stopped itself and has already set any message it needed.
                if (action() && success != null)
                {
                    StatusText.Text = success;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from saving or printing, becomes an error sound and its message
                // in StatusText instead of escaping the click handler.
                Sounds.Error();
                StatusText.Text = ex.Message;
            }
        }

        private LabelTemplate CurrentTemplate() => TemplateBox.SelectedItem as LabelTemplate
                                                   ?? LabelTemplateRepository.Default();

        /// <summary>
        /// A tag with no match selects the first ComboBoxItem, or null when the box has none.
        /// </summary>
        private static void SelectByTag(ComboBox box, string tag) =>
            box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == tag)
                               ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();

        /// <summary>
        /// Null when nothing is selected or the tag is not a string.
        /// </summary>
        private static string? TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// At most two decimals: 63.5 shows as "63,5" under a comma culture, and 63.456 as "63,46".
        /// </summary>
        private static string Mm(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);

        /// <summary>
        /// Invariant integer parse of the trimmed text; null or empty text fails.
        /// </summary>
        private static bool TryInt(string? text, out int value) =>
            int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Commas become dots before an invariant parse, so "63,5" and "63.5" both give 63.5.
        /// Negative values fail.
        /// </summary>
        private static bool TryMm(string? text, out double value) =>
            double.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && value >= 0;
    }
}
