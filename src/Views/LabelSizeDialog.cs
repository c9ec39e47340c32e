/*
 * Lets the user pick a label size from the roll and A4-sheet catalogs, filter them by text, or
 * type a custom size, with a rendered preview, and returns the choice or null on cancel. Show
 * builds every control as a local, and its nested functions share the current and result
 * variables. Rebuild refills both lists from the search text. List selections, tab switches and
 * custom sizes go through ShowChoice, which renders the preview and sets current. Double-click,
 * Enter or the OK button copy a choice into result and close the window. On Loaded, the lists are
 * built and an entry matching a saved default template is preselected.
 */
namespace Talrivo.Desktop.Views;

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talrivo.Desktop.Printing;
using Color = System.Windows.Media.Color;

/// <summary>
/// Immutable size pick: template name, width and height in millimetres, and the sheet layout when
/// it comes from the A4 list. The layout is null for rolls and custom sizes.
/// </summary>
public sealed class LabelSizeChoice
{
    public LabelSizeChoice(string name, double widthMm, double heightMm, SheetLayout? sheet = null)
    {
        Name = name;
        WidthMm = widthMm;
        HeightMm = heightMm;
        Sheet = sheet;
    }

    public string Name { get; }
    public double WidthMm { get; }
    public double HeightMm { get; }
    public SheetLayout? Sheet { get; }
}

public static class LabelSizeDialog
{
    /// <summary>
    /// Turkish culture is used for lowercasing, so search text follows Turkish case rules (for
    /// example, 'I' becomes 'ı').
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static LabelSizeChoice? Show(Window owner, bool sheets = false)
    {
        var win = Dialogs.Shell(owner, "Etiket boyutu", 920, 640);
        var muted = (System.Windows.Media.Brush)Application.Current.FindResource("MutedBrush");
        var saved = LabelTemplateRepository.All();
        // This one sample item is drawn in every preview.
        LabelItem sample = LabelItem.Sample();
        // current is the size last previewed and drives the OK button. result is set only when the
        // dialog is confirmed, and it is what Show returns.
        LabelSizeChoice? current = null;
        LabelSizeChoice? result = null;

        var preview = new System.Windows.Controls.Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform, Height = 330,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.HighQuality);
        var title = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        var detail = new TextBlock { Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

        // Ada göre arama: "40" 40 mm'lik ruloları, "58x40" aranan etiketi getirir.
        var search = new TextBox { FontSize = 15, MinHeight = 38 };
        // The hint sits in the same grid cell over the text box; with hit testing off, clicks pass
        // through to the box underneath.
        var searchHint = new TextBlock { Text = "Ara: 40, 58x40, 24, raf, kargo…", Foreground = muted, IsHitTestVisible = false, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var searchBox = new System.Windows.Controls.Grid();
        searchBox.Children.Add(search);
        searchBox.Children.Add(searchHint);

        var rollList = new ListBox { Height = 400, FontSize = 14, BorderThickness = new Thickness(0) };
        var sheetList = new ListBox { Height = 400, FontSize = 14, BorderThickness = new Thickness(0) };
        var tabs = new System.Windows.Controls.TabControl { Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(4) };
        tabs.Items.Add(new TabItem { Header = $"Rulo / sticker yazıcı ({LabelSizes.Rolls.Count})", Content = rollList, Padding = new Thickness(12, 6, 12, 6) });
        tabs.Items.Add(new TabItem { Header = $"A4 etiket kağıdı ({LabelSizes.Sheets.Count})", Content = sheetList, Padding = new Thickness(12, 6, 12, 6) });
        // The sheets argument picks the starting tab and, on load, which list gets a preselection.
        tabs.SelectedIndex = sheets ? 1 : 0;

        var showButton = Dialogs.Button("Önizle", primary: false);
        showButton.MinWidth = 90;
        showButton.Height = 36;

        var previewPanel = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(Color.FromRgb(242, 245, 243)), CornerRadius = new CornerRadius(12), Padding = new Thickness(14),
            Margin = new Thickness(16, 10, 0, 0),
            Child = new StackPanel { Children = { preview, title, detail } },
        };
        var customW = new TextBox { Width = 72, FontSize = 15 };
        var customH = new TextBox { Width = 72, FontSize = 15 };
        var customRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        customRow.Children.Add(new TextBlock { Text = "Özel ölçü:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        customRow.Children.Add(customW);
        customRow.Children.Add(new TextBlock { Text = "×", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) });
        customRow.Children.Add(customH);
        customRow.Children.Add(new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) });
        customRow.Children.Add(showButton);

        // Sets current and renders the preview. A saved template of the same size is reused, with
        // default templates tried first. Otherwise a fresh layout is created for the size. A null
        // choice clears the preview and current, which leaves OK inert.
        void ShowChoice(LabelSizeChoice? choice, string note)
        {
            current = choice;
            if (choice == null)
            {
                preview.Source = null;
                title.Text = "";
                detail.Text = "";
                return;
            }
            var existing = saved.OrderByDescending(t => t.IsDefault)
                .FirstOrDefault(t => LabelSizes.SameSize(t.WidthMm, t.HeightMm, choice.WidthMm, choice.HeightMm));
            var template = existing ?? LabelLayouts.Create(choice.Name, choice.WidthMm, choice.HeightMm);
            if (choice.Sheet != null)
            {
                // A sheet preview fills one page with copies of the sample, capped at 60 cells,
                // and renders it at scale 1.5.
                using var sheetPreview = LabelRenderer.PreviewSheet(
                    Enumerable.Repeat(sample, Math.Min(choice.Sheet.PerPage, 60)).ToList(), template, choice.Sheet, 1.5);
                preview.Source = BarcodeImages.ToBitmapSource(sheetPreview);
                title.Text = choice.Sheet.Title;
            }
            else
            {
                // The scale fits the label into roughly 380×320 preview pixels, clamped to 1–12.
                // For 58×40 mm, 380/58≈6.55 and 320/40=8, so the scale is 6.55. For 20×10 mm, the
                // result of 19 is clamped to 12.
                double scale = Math.Max(1, Math.Min(12, Math.Min(380.0 / choice.WidthMm, 320.0 / choice.HeightMm)));
                using var image = LabelRenderer.Preview(template, sample, scale, true);
                preview.Source = BarcodeImages.ToBitmapSource(image);
                title.Text = LabelSizes.SizeText(choice.WidthMm, choice.HeightMm);
            }
            // An empty note is skipped, so the detail text then shows only the template line.
            detail.Text = string.Join("\n", new[] { note, existing != null ? "Kayıtlı şablon kullanılacak: " + existing.Name : "Bu boyut için hazır yerleşim oluşturulacak; Tasarımcı'da düzenleyebilirsiniz." }
                .Where(s => s.Length > 0));
        }

        // Group headers are disabled and unfocusable so they can't be selected. They carry no Tag,
        // so Choose and the selection handlers ignore them.
        static ListBoxItem Header(string text) => new()
        {
            Content = new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = 13 },
            IsEnabled = false, Focusable = false, Padding = new Thickness(4, 10, 4, 2),
        };
        static ListBoxItem Entry(string title, string note, LabelSizeChoice choice, System.Windows.Media.Brush muted)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            if (note.Length > 0)
            {
                panel.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = muted });
            }
            return new ListBoxItem { Content = panel, Tag = choice, Padding = new Thickness(14, 5, 6, 5) };
        }

        // Normalize is applied to both the query and the catalog text. For example, "58 x 40",
        // "58*40" and "58×40" all become "58×40", and "58,5" becomes "58.5".
        static string Normalize(string text) => text.Trim().ToLower(Tr)
            .Replace(" ", "").Replace('x', '×').Replace('*', '×').Replace(',', '.');

        // An empty query matches everything. Fields are joined and then have their spaces removed,
        // so a query can run across the end of one field into the next.
        static bool Matches(string query, params string[] fields)
            => query.Length == 0 || Normalize(string.Join(" ", fields)).Contains(query);

        // Clearing the lists drops their selection. Because the handlers ignore a null selection,
        // the previous preview and current stay until a new item is picked.
        void Rebuild()
        {
            string query = Normalize(search.Text);
            searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            rollList.Items.Clear();
            var rolls = LabelSizes.Rolls.Where(s => Matches(query, s.Title, s.Note, s.Group));
            // GroupBy keeps the order in which each group first appears, so each header is
            // followed by its sizes in catalog order.
            foreach (var group in rolls.GroupBy(s => s.Group))
            {
                rollList.Items.Add(Header(group.Key));
                foreach (var size in group)
                {
                    rollList.Items.Add(Entry(size.Title, size.Note,
                        new LabelSizeChoice(size.TemplateName, size.WidthMm, size.HeightMm), muted));
                }
            }

            sheetList.Items.Clear();
            foreach (var sheet in LabelSizes.Sheets.Where(s => Matches(query, s.Title, s.Detail)))
            {
                sheetList.Items.Add(Entry(sheet.Title, sheet.Detail,
                    new LabelSizeChoice(sheet.TemplateName, sheet.CellWidthMm, sheet.CellHeightMm, sheet), muted));
            }

            // An empty result gets a disabled header, so the tab is never blank.
            if (rollList.Items.Count == 0)
            {
                rollList.Items.Add(Header("Eşleşen ölçü yok"));
            }
            if (sheetList.Items.Count == 0)
            {
                sheetList.Items.Add(Header("Eşleşen ölçü yok"));
            }
        }

        // Arama kutusuna yazarken Enter kapatmaz; hangisi seçiliyse onu kullanır.
        void Choose(ListBox list)
        {
            // Only a selected entry carrying a LabelSizeChoice closes the dialog.
            if (list.SelectedItem is ListBoxItem item && item.Tag is LabelSizeChoice choice)
            {
                result = choice;
                win.DialogResult = true;
            }
        }

        rollList.SelectionChanged += (_, _) =>
        {
            if ((rollList.SelectedItem as ListBoxItem)?.Tag is LabelSizeChoice choice)
            {
                // The roll note is looked up by template name, and the first match wins if names
                // repeat.
                ShowChoice(choice, LabelSizes.Rolls.FirstOrDefault(s => s.TemplateName == choice.Name)?.Note ?? "");
            }
        };
        sheetList.SelectionChanged += (_, _) =>
        {
            if ((sheetList.SelectedItem as ListBoxItem)?.Tag is LabelSizeChoice choice)
            {
                ShowChoice(choice, choice.Sheet?.Detail ?? "");
            }
        };
        rollList.MouseDoubleClick += (_, _) => Choose(rollList);
        sheetList.MouseDoubleClick += (_, _) => Choose(sheetList);
        rollList.KeyDown += (_, e) => { if (e.Key == Key.Return) Choose(rollList); };
        sheetList.KeyDown += (_, e) => { if (e.Key == Key.Return) Choose(sheetList); };
        search.TextChanged += (_, _) => Rebuild();

        // Sekme değiştiğinde önizleme de oraya geçer; A4'te özel ölçü gizlenir.
        tabs.SelectionChanged += (_, args) =>
        {
            // SelectionChanged bubbles up from the ListBoxes inside the tabs. Events not raised by
            // the TabControl itself are ignored, otherwise every list click would land here too.
            if (!ReferenceEquals(args.OriginalSource, tabs))
            {
                return;
            }
            // The preview switches to the selection in the newly shown list. If that list has no
            // selection, the previous preview and current remain.
            var list = tabs.SelectedIndex == 1 ? sheetList : rollList;
            if ((list.SelectedItem as ListBoxItem)?.Tag is LabelSizeChoice choice)
            {
                ShowChoice(choice, choice.Sheet?.Detail ?? "");
            }
            customRow.Visibility = tabs.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
        };

        LabelSizeChoice? Custom()
        {
            // Both fields must parse, with width between 10 and 210 mm and height between 8 and
            // 297 mm (the dimensions of A4). A failure clears current, so OK does nothing until a
            // valid size is entered.
            if (!TryMm(customW.Text, out double w) || !TryMm(customH.Text, out double h)
                || w < 10 || w > 210 || h < 8 || h > 297)
            {
                ShowChoice(null, "");
                detail.Text = "Genişlik 10–210 mm, yükseklik 8–297 mm arasında olmalı.";
                return null;
            }
            var choice = new LabelSizeChoice("Özel " + LabelSizes.Mm(w) + "×" + LabelSizes.Mm(h), w, h);
            // Clearing the roll selection keeps a highlighted catalog row from contradicting the
            // custom preview; the handler ignores the null selection this produces.
            rollList.SelectedItem = null;
            ShowChoice(choice, "");
            return choice;
        }

        showButton.Click += (_, _) => Custom();
        customH.KeyDown += (_, e) => { if (e.Key == Key.Return) Custom(); };

        var body = new System.Windows.Controls.Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Children = { tabs, customRow } };
        System.Windows.Controls.Grid.SetColumn(previewPanel, 1);
        body.Children.Add(left);
        body.Children.Add(previewPanel);

        var ok = Dialogs.Button("Bu boyutu kullan", primary: true);
        var no = Dialogs.Button("Vazgeç", primary: false);
        // OK is inert until something has been previewed.
        ok.Click += (_, _) =>
        {
            if (current == null)
            {
                return;
            }
            result = current;
            win.DialogResult = true;
        };
        no.Click += (_, _) => win.DialogResult = false;

        // Accepts either a comma or a dot as the decimal mark and parses invariantly, so "58,5"
        // gives 58.5.
        static bool TryMm(string text, out double value)
            => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        win.Content = Dialogs.Layout(
            new TextBlock { Text = "Yazıcınızdaki etiket rulosunun veya A4 etiket kağıdının ölçüsünü seçin.", Foreground = muted, Margin = new Thickness(0, 0, 0, 8) },
            searchBox,
            body,
            Dialogs.Buttons(no, ok));
        // Rebuild must run here so the lists exist before preselection. Setting SelectedItem then
        // fires SelectionChanged, which renders the first preview. The preselection prefers an
        // entry matching a saved default template's size, then the first real entry.
        win.Loaded += (_, _) =>
        {
            Rebuild();
            var list = sheets ? sheetList : rollList;
            var selected = list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is LabelSizeChoice c
                && saved.Any(t => t.IsDefault && LabelSizes.SameSize(t.WidthMm, t.HeightMm, c.WidthMm, c.HeightMm)))
                ?? list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is LabelSizeChoice);
            if (selected != null)
            {
                list.SelectedItem = selected;
                selected.BringIntoView();
            }
            customRow.Visibility = sheets ? Visibility.Collapsed : Visibility.Visible;
            search.Focus();
        };

        // Cancelling or closing the window returns null even if a size was previewed.
        return win.ShowDialog() == true ? result : null;
    }
}
