/*
 * Provides an editor for label templates where every field position and size is kept in
 * millimetres and only multiplied by the zoom scale when it is drawn. A template is chosen from
 * the repository list and edited as a clone in _current. The editor then redraws the canvas,
 * rulers, grid and bitmap preview through Render after each change. Mouse drags, arrow keys,
 * alignment buttons and the property panel all change the selected field and then call MarkDirty,
 * SyncFieldPanel and Render. The _syncing flag stops programmatic control updates and list
 * reselections from writing back into the model or replacing _current. Unsaved edits are guarded
 * by _dirty before a different template is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Services;

namespace Talrivo.Desktop.Views;

/// <summary>
/// Etiket şablon tasarımcısı. Alanlar piksel DEĞİL mm olarak tutulur; ayrıca
/// LabelRenderer.Preview ile baskının önizlemesi gösterilir.
/// 1 mm (cihaz) = ekranda 96/25,4 = 3,7795 DIP — kağıt oranı bu yüzden doğru.
/// </summary>
public partial class DesignerView : UserControl
{
    /// <summary>
    /// Device-independent pixels per millimetre at 96 DIP per inch, about 3.7795; a Scale equal to
    /// this value shows the label at physical size.
    /// </summary>
    private const double DipPerMm = 96.0 / 25.4;

    /// <summary>
    /// Item type shared by both kind combo boxes, pairing the stored kind key with its display
    /// title.
    /// </summary>
    private sealed record KindOption(string Kind, string Title);

    /// <summary>
    /// One sample item feeds the canvas texts, the barcode bitmaps, the bitmap preview and the
    /// sample print, so all of them show the same data.
    /// </summary>
    private readonly LabelItem _sample = LabelItem.Sample();
    /// <summary>
    /// Working copy of the selected template; edits go here and reach the repository only through
    /// Save.
    /// </summary>
    private LabelTemplate? _current;
    private LabelField? _selected;
    /// <summary>
    /// Set while code fills controls or changes the list selection, so the change handlers return
    /// without touching the model.
    /// </summary>
    private bool _syncing;
    private bool _dirty;
    private List<LabelTemplate> _templates = new();

    /// <summary>
    /// Border being dragged or resized, plus the pointer position and field geometry at mouse down;
    /// moves are computed from these start values rather than accumulated per event.
    /// </summary>
    private FrameworkElement? _dragElement;
    private Point _dragStart;
    private double _startX;
    private double _startY;
    private double _startW;
    private double _startH;
    private bool _resizing;

    /// <summary>
    /// Zoom slider value in screen DIP per millimetre; every mm-to-screen conversion multiplies by
    /// it.
    /// </summary>
    private double Scale => ZoomSlider.Value; // ekran piksel / mm

    public DesignerView()
    {
        InitializeComponent();
        // The same option list backs the add-kind box and the field kind box, so both offer the
        // same kinds in the same order.
        var kinds = FieldKinds.All.Select(k => new KindOption(k.Kind, k.Title)).ToList();
        AddKindBox.ItemsSource = kinds;
        AddKindBox.SelectedIndex = 0;
        KindBox.ItemsSource = kinds;
        // Focusable lets Focus() in the field mouse handler take keyboard focus, so arrow keys
        // reach OnKeyDown. PreviewKeyDown sees keys before child controls do.
        Focusable = true;
        PreviewKeyDown += OnKeyDown;
        Loaded += (_, _) =>
        {
            // Loads only when the list is empty, so a view loaded again keeps its current template
            // and edits.
            if (_templates.Count == 0) Reload();
        };
    }

    private void Reload(long? selectId = null)
    {
        // Selection falls back from the requested id to the default template and then to the first
        // one. First needs at least one template, which OnDeleteTemplate preserves by refusing to
        // delete the last one.
        _templates = LabelTemplateRepository.All();
        TemplateList.ItemsSource = _templates;
        TemplateList.SelectedItem =
            _templates.FirstOrDefault(t => t.Id == selectId)
            ?? _templates.FirstOrDefault(t => t.IsDefault)
            ?? _templates.First();
    }

    private void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
    {
        if (TemplateList.SelectedItem is not LabelTemplate t) return;
        // When a different template is picked while edits are unsaved and the user declines, the
        // list is set back to the current template. That reentrant call finds matching ids, so it
        // skips the prompt and stops at the _syncing check.
        if (_dirty && _current != null && _current.Id != t.Id &&
            MessageBox.Show(Window.GetWindow(this), "Kaydedilmemiş değişiklikler kaybolacak. Devam edilsin mi?",
                "Talrivo", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            _syncing = true;
            TemplateList.SelectedItem = _templates.FirstOrDefault(x => x.Id == _current.Id);
            _syncing = false;
            return;
        }
        // Reached with _syncing set during Save and set-default reloads, so _current and its
        // unsaved edits stay in place.
        if (_syncing) return;
        // Edits go to a clone, so leaving without saving leaves the listed template unchanged.
        _current = t.Clone();
        _selected = null;
        _dirty = false;
        // The text boxes are filled under _syncing because their TextChanged handler would
        // otherwise mark the template dirty and rewrite it.
        _syncing = true;
        NameBox.Text = _current.Name;
        WidthBox.Text = Num(_current.WidthMm);
        HeightBox.Text = Num(_current.HeightMm);
        _syncing = false;
        SyncFieldPanel();
        Render();
    }

    private bool ConfirmDiscard()
        => !_dirty || MessageBox.Show(Window.GetWindow(this), "Kaydedilmemiş değişiklikler kaybolacak. Devam edilsin mi?",
            "Talrivo", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

    /// <summary>Etiket boyutu / A4 sayfa şablonu seç ve uygula.</summary>
    private void OnPickSize(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        var pick = LabelSizeDialog.Show(Window.GetWindow(this));
        if (pick == null) return;

        // With no fields the new layout is applied without asking. Yes builds the ready layout at
        // the new size, No rescales the existing fields, and Cancel (null) aborts before anything
        // changes.
        var relayout = _current.Fields.Count == 0 ? true
            : MessageBox.Show(Window.GetWindow(this),
                "Alanlar yeni boyuta otomatik yerleştirilsin mi?\n\nEvet: hazır yerleşim\nHayır: mevcut alanlar orantılı büyütülüp küçültülür",
                "Talrivo", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
            {
                MessageBoxResult.Yes => true,
                MessageBoxResult.No => false,
                _ => (bool?)null,
            };
        if (relayout == null) return;

        if (relayout == true)
        {
            _current.WidthMm = pick.WidthMm;
            _current.HeightMm = pick.HeightMm;
            _current.Fields = LabelLayouts.Fields(pick.WidthMm, pick.HeightMm);
        }
        else LabelLayouts.Rescale(_current, pick.WidthMm, pick.HeightMm);

        // A4 sayfa şablonu da seçildiyse onun A4 düzenini ayarlara uygula ve kaydet.
        if (pick.Sheet is { } sheet)
        {
            // The chosen A4 sheet layout is written into the settings and saved at once,
            // independently of the template, which still needs Save.
            sheet.ApplyTo(AppSettings.Current);
            AppSettings.Current.Save();
        }

        _selected = null;
        _syncing = true;
        WidthBox.Text = Num(_current.WidthMm);
        HeightBox.Text = Num(_current.HeightMm);
        _syncing = false;
        MarkDirty();
        SyncFieldPanel();
        Render();
        // Set after Render because Render overwrites the status text.
        StatusText.Text = pick.Sheet is { } s ? $"{s.Title} — A4 düzeni de ayarlandı. Kaydet'e basın."
            : $"{_current.SizeText} — Kaydet'e basın.";
    }

    /// <summary>Mevcut alanları kaldırıp hazır yerleşimi yeniden kur.</summary>
    private void OnAutoLayout(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Asks only when fields exist, since an empty template loses nothing.
        if (_current.Fields.Count > 0 && MessageBox.Show(Window.GetWindow(this),
                "Mevcut alanlar kaldırılıp bu boyuta göre hazır yerleşim yapılsın mı?",
                "Talrivo", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _current.Fields = LabelLayouts.Fields(_current.WidthMm, _current.HeightMm);
        _selected = null;
        MarkDirty();
        SyncFieldPanel();
        Render();
    }

    private void Render()
    {
        if (_current is not { } t) return;
        var s = Scale;
        // The paper is 2 DIP larger than the field canvas to leave room for its border.
        Paper.Width = t.WidthMm * s + 2;   // border kalınlığı
        Paper.Height = t.HeightMm * s + 2;
        FieldsCanvas.Width = t.WidthMm * s;
        FieldsCanvas.Height = t.HeightMm * s;

        // The canvas is rebuilt from the model on every call, so field elements are never reused
        // across renders.
        FieldsCanvas.Children.Clear();
        foreach (var f in t.Fields)
            FieldsCanvas.Children.Add(BuildElement(f, s));

        DrawRulers();
        DrawGrid();
        // The bitmap is disposed at the end of the method, after ToBitmapSource has produced the
        // image source.
        using var bmp = LabelRenderer.Preview(t, _sample, 8, true);
        PreviewImage.Source = BarcodeImages.ToBitmapSource(bmp);
        StatusText.Text = _dirty ? "Kaydedilmemiş değişiklik var" : $"{t.Fields.Count} alan";
    }

    private void DrawRulers()
    {
        if (_current is not { } t) return;
        var s = Scale;
        HRuler.Children.Clear();
        VRuler.Children.Clear();
        HRuler.Width = t.WidthMm * s;
        VRuler.Height = t.HeightMm * s;
        // One tick per whole millimetre, including the end. For a 50.5 mm width that gives ticks 0
        // to 50. Every tenth tick is long and labelled, and the rest start lower so they are
        // short.
        for (var mm = 0; mm <= (int)t.WidthMm; mm++)
        {
            var x = mm * s;
            var major = mm % 10 == 0;
            HRuler.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = major ? 6 : 14,
                Y2 = 22,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            });
            if (major)
                HRuler.Children.Add(new TextBlock
                {
                    Text = mm.ToString(),
                    FontSize = 9,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(x + 2, 0, 0, 0)
                });
        }
        // The vertical ruler uses the same tick lengths but draws no numbers.
        for (var mm = 0; mm <= (int)t.HeightMm; mm++)
        {
            var y = mm * s;
            var major = mm % 10 == 0;
            VRuler.Children.Add(new Line
            {
                X1 = major ? 6 : 14,
                X2 = 22,
                Y1 = y,
                Y2 = y,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            });
        }
    }

    private void DrawGrid()
    {
        GridCanvas.Children.Clear();
        // Clearing comes first, so unchecking the grid removes the old lines before returning.
        if (_current is not { } t || GridBox.IsChecked != true) return;
        var s = Scale;
        GridCanvas.Width = t.WidthMm * s;
        GridCanvas.Height = t.HeightMm * s;
        // A translucent brush keeps the grid lines faint under the fields.
        var brush = new SolidColorBrush(Color.FromArgb(0x28, 0x50, 0x78, 0x5A));
        // Lines every 5 mm, strictly inside the edges. A 50 mm width draws them at 5, 10 … 45,
        // which is nine lines.
        for (var mm = 5; mm < t.WidthMm; mm += 5)
            GridCanvas.Children.Add(new Line
            {
                X1 = mm * s,
                X2 = mm * s,
                Y1 = 0,
                Y2 = t.HeightMm * s,
                Stroke = brush,
                StrokeThickness = 1
            });
        for (var mm = 5; mm < t.HeightMm; mm += 5)
            GridCanvas.Children.Add(new Line
            {
                X1 = 0,
                X2 = t.WidthMm * s,
                Y1 = mm * s,
                Y2 = mm * s,
                Stroke = brush,
                StrokeThickness = 1
            });
    }

    private void OnGridChanged(object sender, RoutedEventArgs e)
    {
        // Skipped before the view is loaded, when the check box and slider fire during
        // initialisation.
        if (IsLoaded) Render();
    }

    // ---- Hizalama (seçili alanı sayfa kenarlarına / ortasına oturt) ----

    private void OnAlignLeft(object s, RoutedEventArgs e) => Align(x: 1);
    /// <summary>
    /// Centring uses (page − field) / 2; a 20 mm field on a 50 mm label gets X = 15. When nothing
    /// is selected the argument is null and Align leaves the axis alone.
    /// </summary>
    private void OnAlignHCenter(object s, RoutedEventArgs e) => Align(x: _current is { } a && _selected is { } b
        ? (a.WidthMm - b.W) / 2 : null);
    /// <summary>
    /// Right and bottom alignment leave a 1 mm margin, matching the X = 1 and Y = 1 of the left and
    /// top buttons.
    /// </summary>
    private void OnAlignRight(object s, RoutedEventArgs e) => Align(x: _current is { } c && _selected is { } d
        ? c.WidthMm - d.W - 1 : null);
    private void OnAlignTop(object s, RoutedEventArgs e) => Align(y: 1);
    private void OnAlignVCenter(object s, RoutedEventArgs e) => Align(y: _current is { } a && _selected is { } b
        ? (a.HeightMm - b.H) / 2 : null);
    private void OnAlignBottom(object s, RoutedEventArgs e) => Align(y: _current is { } c && _selected is { } d
        ? c.HeightMm - d.H - 1 : null);

    /// <summary>
    /// Only the given axes change, and each is clamped to the page dimension.
    /// </summary>
    private void Align(double? x = null, double? y = null)
    {
        if (_selected == null || _current == null) return;
        if (x != null) _selected.X = Clamp(x.Value, 0, _current.WidthMm);
        if (y != null) _selected.Y = Clamp(y.Value, 0, _current.HeightMm);
        MarkDirty();
        SyncFieldPanel();
        Render();
    }

    private FrameworkElement BuildElement(LabelField field, double s)
    {
        // Reference equality with _selected decides the highlight border and whether the resize
        // handle is added.
        var selected = field == _selected;
        UIElement body;
        if (field.Kind == FieldKinds.Barcode)
        {
            // The barcode bitmap is rendered at 8 pixels per mm of field size but at least 60 ×
            // 20. A 30 × 8 mm field gives 240 × 64, which Stretch.Fill then fits to the border.
            using var bmp = BarcodeImages.Render(_sample.Barcode,
                Math.Max(60, (int)(field.W * 8)), Math.Max(20, (int)(field.H * 8)));
            body = new Image { Source = BarcodeImages.ToBitmapSource(bmp), Stretch = Stretch.Fill };
        }
        else if (field.Kind == FieldKinds.Domestic || field.Invert)
        {
            // Domestic and inverted fields use the renderer's own bitmap instead of a TextBlock,
            // so the canvas matches the printed look.
            using var bmp = LabelRenderer.FieldPreview(field, _sample, 12);
            body = new Image { Source = BarcodeImages.ToBitmapSource(bmp), Stretch = Stretch.Fill };
        }
        else if (field.Kind == FieldKinds.Logo)
        {
            // Logo alanı: kayıtlı kurum logosu; yoksa gri "Logo" yazısı.
            using var img = Shop.Logo();
            // ToBitmapSource makes a frozen copy before the using block disposes img.
            body = img != null
                ? new Image { Source = BarcodeImages.ToBitmapSource(img), Stretch = Stretch.Uniform }
                : new TextBlock
                {
                    Text = "Logo", FontSize = 10, Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
        }
        else
        {
            // Yazı: alanın kendi fontu, sarılmış satırlar.
            // FieldPreview yalnız yerli üretim ve ters video alanları için kullanılır.
            var dipPerPt = 96.0 / 72;
            // Converts the field's point size to DIP and then scales it by zoom relative to
            // physical size. 8 pt is 10.67 DIP, and at Scale 7.559 (factor 2) the TextBlock gets
            // 21.33, with a floor of 4.
            var zoomFactor = s / DipPerMm;
            var tb = new TextBlock
            {
                Text = LabelRenderer.FieldText(field, _sample),
                FontFamily = new FontFamily("Arial"),
                FontSize = Math.Max(4, field.FontSize * dipPerPt * zoomFactor),
                FontWeight = field.Bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = field.Align switch
                {
                    "center" => TextAlignment.Center,
                    "right" => TextAlignment.Right,
                    _ => TextAlignment.Left
                },
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = field.Kind is FieldKinds.Price or FieldKinds.OldPrice
                    ? VerticalAlignment.Center : VerticalAlignment.Top
            };
            // Old prices are struck through, and both price kinds are centred vertically.
            if (field.Kind == FieldKinds.OldPrice)
                tb.TextDecorations = TextDecorations.Strikethrough;
            body = tb;
        }

        // The transparent background makes the whole box hit-testable for dragging, not only the
        // drawn pixels. The grid also lets the handle overlay the body.
        var inner = new Grid { Background = Brushes.Transparent };
        inner.Children.Add(body);
        // Borders are at least 4 DIP wide and high, so very small fields can still be clicked. The
        // Tag holds the model field the mouse handlers act on.
        var border = new Border
        {
            Width = Math.Max(4, field.W * s),
            Height = Math.Max(4, field.H * s),
            BorderBrush = selected
                ? (Brush)FindResource("BrandBrush")
                : new SolidColorBrush(Color.FromArgb(0x5A, 0x78, 0x8C, 0x7D)),
            BorderThickness = new Thickness(selected ? 2 : 1),
            Child = inner,
            Cursor = Cursors.SizeAll,
            Tag = field,
            ToolTip = FieldKinds.Title(field.Kind)
        };
        border.MouseLeftButtonDown += OnFieldMouseDown;
        border.MouseMove += OnFieldMouseMove;
        border.MouseLeftButtonUp += OnFieldMouseUp;
        Canvas.SetLeft(border, field.X * s);
        Canvas.SetTop(border, field.Y * s);

        // The handle is offset 5 DIP beyond the bottom-right corner. Its "resize" tag is what
        // OnFieldMouseDown checks to choose resizing over moving.
        if (selected)
        {
            // Boyutlandırma tutamacı
            var handle = new Rectangle
            {
                Width = 10,
                Height = 10,
                Fill = (Brush)FindResource("BrandBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -5, -5),
                Cursor = Cursors.SizeNWSE,
                Tag = "resize"
            };
            inner.Children.Add(handle);
        }
        return border;
    }

    private void OnFieldMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not LabelField field) return;
        // Marked handled so OnCanvasMouseDown does not clear the selection for the same click.
        e.Handled = true;
        Focus();
        if (_selected != field)
        {
            _selected = field;
            SyncFieldPanel();
            // Render replaces every canvas child, so the clicked border is stale afterwards. The
            // new border carrying the same field in its Tag is looked up and used for dragging and
            // capture.
            Render();
            b = FieldsCanvas.Children.OfType<Border>().First(x => x.Tag == field);
        }
        _resizing = e.OriginalSource is Rectangle r && r.Tag as string == "resize";
        _dragElement = b;
        _dragStart = e.GetPosition(FieldsCanvas);
        _startX = field.X;
        _startY = field.Y;
        _startW = field.W;
        _startH = field.H;
        // Capture keeps move and up events coming to this border even when the pointer leaves it
        // during a fast drag.
        b.CaptureMouse();
    }

    private void OnFieldMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragElement == null || _selected == null || _current == null
            || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(FieldsCanvas);
        // The pointer delta from mouse down is converted to mm and snapped to 0.5 mm. A 10 DIP
        // move at Scale 4 is 2.5 mm.
        var dxMm = Snap((p.X - _dragStart.X) / Scale);
        var dyMm = Snap((p.Y - _dragStart.Y) / Scale);
        if (_resizing)
        {
            // Resizing keeps each side at least 2 mm and stops it at the page edge from the
            // current position.
            _selected.W = Clamp(_startW + dxMm, 2, _current.WidthMm - _selected.X);
            _selected.H = Clamp(_startH + dyMm, 2, _current.HeightMm - _selected.Y);
            // Only the dragged border is adjusted during the drag; the full Render runs on mouse
            // up.
            _dragElement.Width = _selected.W * Scale;
            _dragElement.Height = _selected.H * Scale;
        }
        else
        {
            // Moving keeps the whole field on the page. Min() caps the width term so a field wider
            // than the page yields an upper bound of 0.
            _selected.X = Clamp(_startX + dxMm, 0, _current.WidthMm - Math.Min(_selected.W, _current.WidthMm));
            _selected.Y = Clamp(_startY + dyMm, 0, _current.HeightMm - Math.Min(_selected.H, _current.HeightMm));
            Canvas.SetLeft(_dragElement, _selected.X * Scale);
            Canvas.SetTop(_dragElement, _selected.Y * Scale);
        }
        MarkDirty();
        SyncFieldPanel();
    }

    private void OnFieldMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends a drag or resize and rebuilds the canvas so text, barcode and handle match the
        // final geometry.
        if (_dragElement == null) return;
        _dragElement.ReleaseMouseCapture();
        _dragElement = null;
        Render();
    }

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Boş alana tıklanınca seçimi bırak.
        if (e.OriginalSource == FieldsCanvas)
        {
            _selected = null;
            SyncFieldPanel();
            Render();
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Ignored while a text box has focus, so arrow keys and Delete keep editing text there.
        if (_selected == null || _current == null || Keyboard.FocusedElement is TextBox) return;
        // Arrow steps are 0.5 mm, or 2 mm with Shift held.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 2.0 : 0.5;
        switch (e.Key)
        {
            case Key.Left: _selected.X = Clamp(_selected.X - step, 0, _current.WidthMm); break;
            case Key.Right: _selected.X = Clamp(_selected.X + step, 0, _current.WidthMm - _selected.W); break;
            case Key.Up: _selected.Y = Clamp(_selected.Y - step, 0, _current.HeightMm); break;
            case Key.Down: _selected.Y = Clamp(_selected.Y + step, 0, _current.HeightMm - _selected.H); break;
            // Delete removes the selected field and returns early because OnDeleteField already
            // redraws.
            case Key.Delete: OnDeleteField(this, new RoutedEventArgs()); e.Handled = true; return;
            default: return;
        }
        e.Handled = true;
        MarkDirty();
        SyncFieldPanel();
        Render();
    }

    private void SyncFieldPanel()
    {
        // The guard stops every control set below from triggering OnFieldPropChanged, which would
        // read half-filled controls back into the field.
        _syncing = true;
        FieldPanel.IsEnabled = _selected != null;
        if (_selected is { } f)
        {
            KindBox.SelectedItem = KindBox.Items.OfType<KindOption>().FirstOrDefault(k => k.Kind == f.Kind);
            // Note fields show the shop-wide note from the settings instead of their own text, and
            // only custom fields allow typing text.
            TextBoxField.Text = f.Kind == FieldKinds.Note ? AppSettings.Current.LabelNote : f.Text;
            TextBoxField.IsEnabled = f.Kind == FieldKinds.Custom;
            XBox.Text = Num(f.X);
            YBox.Text = Num(f.Y);
            WBox.Text = Num(f.W);
            HBox.Text = Num(f.H);
            FontBox.Text = Num(f.FontSize);
            // The alignment item is matched by its string tag against the field's stored value.
            AlignBox.SelectedItem = AlignBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == f.Align);
            BoldBox.IsChecked = f.Bold;
            InvertBox.IsChecked = f.Invert;
        }
        _syncing = false;
    }

    private void OnFieldPropChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing || _selected == null || _current == null) return;
        // All panel controls are read on any change. Unparsable numbers leave the old value in
        // place, W and H are at least 1 mm, and font sizes run from 3 to 120.
        if (KindBox.SelectedItem is KindOption k) _selected.Kind = k.Kind;
        // Note fields keep their own text, because the box shows the settings note for them.
        if (_selected.Kind != FieldKinds.Note) _selected.Text = TextBoxField.Text;
        TextBoxField.IsEnabled = _selected.Kind == FieldKinds.Custom;
        if (TryNum(XBox.Text, out var x)) _selected.X = Clamp(x, 0, _current.WidthMm);
        if (TryNum(YBox.Text, out var y)) _selected.Y = Clamp(y, 0, _current.HeightMm);
        if (TryNum(WBox.Text, out var w)) _selected.W = Clamp(w, 1, _current.WidthMm);
        if (TryNum(HBox.Text, out var h)) _selected.H = Clamp(h, 1, _current.HeightMm);
        if (TryNum(FontBox.Text, out var fs)) _selected.FontSize = Clamp(fs, 3, 120);
        // Without a selected alignment item the field falls back to "left".
        _selected.Align = (AlignBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "left";
        _selected.Bold = BoldBox.IsChecked == true;
        _selected.Invert = InvertBox.IsChecked == true;
        MarkDirty();
        Render();
    }

    private void OnTemplatePropChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || _current == null) return;
        // A blank name becomes "Şablon". Width and height are kept between 10–210 mm and 8–297 mm,
        // the A4 page size at the top end.
        _current.Name = NameBox.Text.Trim().Length == 0 ? "Şablon" : NameBox.Text.Trim();
        if (TryNum(WidthBox.Text, out var w)) _current.WidthMm = Clamp(w, 10, 210);
        if (TryNum(HeightBox.Text, out var h)) _current.HeightMm = Clamp(h, 8, 297);
        MarkDirty();
        Render();
    }

    /// <summary>Seçili alan tipine göre makul bir ilk boyut/konum ile ekle.</summary>
    private void OnAddField(object sender, RoutedEventArgs e)
    {
        // New fields start at 1 mm from the top-left corner, with a per-kind size.
        if (_current is not { } t || AddKindBox.SelectedItem is not KindOption k) return;
        // Width is capped at the page width minus 2 mm, so a 30 mm barcode on a 25 mm label gets
        // 23 mm. Height is not capped.
        var f = new LabelField
        {
            Kind = k.Kind,
            X = 1,
            Y = 1,
            W = Math.Min(k.Kind switch
            {
                FieldKinds.Barcode => 30,
                FieldKinds.Domestic => 9,
                _ => 25
            }, t.WidthMm - 2),
            H = k.Kind switch
            {
                FieldKinds.Barcode => 8,
                FieldKinds.Price => 9,
                FieldKinds.Domestic => 13,
                _ => 5
            },
            FontSize = k.Kind == FieldKinds.Price ? 16 : 8,
            Bold = k.Kind is FieldKinds.Price or FieldKinds.Name or FieldKinds.Market or FieldKinds.Note,
            Invert = k.Kind == FieldKinds.Market,
            Text = k.Kind == FieldKinds.Custom ? "Yazı" : ""
        };
        t.Fields.Add(f);
        _selected = f;
        MarkDirty();
        SyncFieldPanel();
        Render();
    }

    private void OnDeleteField(object sender, RoutedEventArgs e)
    {
        if (_current == null || _selected == null) return;
        // The selection is cleared along with the removal, so no handler keeps editing a field
        // that is off the template.
        _current.Fields.Remove(_selected);
        _selected = null;
        MarkDirty();
        SyncFieldPanel();
        Render();
    }

    // ---------------- Şablon eylemleri ----------------

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        LabelTemplateRepository.Save(_current);
        _dirty = false;
        var id = _current.Id;
        // The position is taken before reloading so the same slot can be selected in the
        // replacement copy taken below.
        int selectedIndex = _selected == null ? -1 : _current.Fields.IndexOf(_selected);
        // _syncing makes the selection change from Reload return early, so _current is replaced
        // only by the fresh clone below, where the selected field is picked again by its position.
        _syncing = true;
        Reload(id);
        _syncing = false;
        // The working copy is re-cloned from the freshly loaded list, so further edits again stay
        // apart from the stored template.
        _current = _templates.First(t => t.Id == id).Clone();
        _selected = selectedIndex >= 0 ? _current.Fields[selectedIndex] : null;
        Render();
        StatusText.Text = "Kaydedildi";
    }

    private void OnPrintSampleClick(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        try
        {
            // Kaydedilmemiş olsa da ekranda gösterilen son hâl basılır.
            LabelPrinter.Print(new[] { _sample }, _current);
            StatusText.Text = _dirty ? "Örnek basıldı (kaydedilmemiş hâli)" : "Örnek basıldı";
        }
        catch (Exception ex)
        {
            Audio.Sounds.Error();
            StatusText.Text = "Basılamadı: " + ex.Message;
        }
    }

    private void OnPreviewSampleClick(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        try
        {
            // Preview failures only update the status text.
            LabelPrinter.Preview(new[] { _sample }, _current);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Önizleme açılamadı: " + ex.Message;
        }
    }

    private void OnNewTemplate(object sender, RoutedEventArgs e)
    {
        // The unsaved-edits prompt comes first, so cancelling leaves everything as it was.
        if (!ConfirmDiscard()) return;
        var pick = LabelSizeDialog.Show(Window.GetWindow(this));
        if (pick == null) return;
        // The name is made unique through the repository, and the template is saved before it
        // appears in the list.
        var t = LabelLayouts.Create(LabelTemplateRepository.UniqueName(pick.Name), pick.WidthMm, pick.HeightMm);
        LabelTemplateRepository.Save(t);
        if (pick.Sheet is { } sheet)
        {
            sheet.ApplyTo(AppSettings.Current);
            AppSettings.Current.Save();
        }
        // Cleared before Reload so the selection change loads the new template without prompting.
        _dirty = false;
        Reload(t.Id);
    }

    private void OnCopyTemplate(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // The copy's Id is set to 0 and IsDefault is cleared before saving. Reload then selects
        // the copy by the Id it holds after Save returns.
        var copy = _current.Clone();
        copy.Id = 0;
        copy.IsDefault = false;
        copy.Name += " (kopya)";
        LabelTemplateRepository.Save(copy);
        _dirty = false;
        Reload(copy.Id);
    }

    private void OnDefaultTemplate(object sender, RoutedEventArgs e)
    {
        // An Id of 0 is ignored, so only stored templates can become the default.
        if (_current == null || _current.Id == 0) return;
        LabelTemplateRepository.SetDefault(_current.Id);
        // The default is written to both the repository and the settings.
        AppSettings.Current.DefaultLabelTemplateId = _current.Id;
        AppSettings.Current.Save();
        // As in Save, _syncing keeps the reselection from replacing _current, so unsaved edits stay.
        _syncing = true;
        Reload(_current.Id);
        _syncing = false;
        StatusText.Text = "Varsayılan şablon yapıldı";
    }

    private void OnDeleteTemplate(object sender, RoutedEventArgs e)
    {
        // The last remaining template cannot be deleted, because Reload needs at least one to
        // select.
        if (_current == null || _templates.Count <= 1) return;
        if (MessageBox.Show(Window.GetWindow(this), $"\"{_current.Name}\" silinsin mi?", "Talrivo",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        LabelTemplateRepository.Delete(_current.Id);
        _dirty = false;
        // _current is cleared so OnTemplateSelected skips the id comparison and loads the newly
        // selected template.
        _current = null;
        Reload();
    }

    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (IsLoaded) Render();
    }

    private void MarkDirty() => _dirty = true;

    /// <summary>
    /// Rounds to the nearest 0.5 mm using .NET's default to-even rounding at midpoints. 1.3 becomes
    /// 1.5, and 0.25 becomes 0.
    /// </summary>
    private static double Snap(double mm) => Math.Round(mm * 2) / 2; // 0,5 mm ızgara
    /// <summary>
    /// The upper bound is raised to min when it falls below it, so the result is never under min.
    /// Clamp(5, 2, 1) returns 2.
    /// </summary>
    private static double Clamp(double v, double min, double max)
        => Math.Max(min, Math.Min(Math.Max(min, max), v));
    private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Dots become commas before parsing with the Turkish culture, so "12.5" and "12,5" both read
    /// as 12.5 rather than treating the dot as a group separator.
    /// </summary>
    private static bool TryNum(string text, out double value)
        => double.TryParse(text.Replace('.', ','),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out value);
}
