/*
 * Runs a point-of-sale screen with three independent carts, each with its own optional discount,
 * and shows only the active cart in the grid. Scanned or typed codes go through Submit. Submit
 * turns an optional "count*" prefix into a pending multiplier, opens the receipt for sale
 * barcodes, and otherwise adds catalog products or placeholder lines priced from an asynchronous
 * suggestion. Every cart change re-hooks line change events and recomputes totals and tab labels,
 * so the displays stay in step without explicit refresh calls. The quick menu of favorites, the
 * row commands and checkout all write into the active cart, and most actions end by handing
 * keyboard focus back to the scan box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Aynı anda birkaç sepetle satış yapılır; barkod okuyucu her zaman ekrandaki sepete okur.
    /// </summary>
    private const int CartCount = 3;

    /// <summary>
    /// One observable collection per cart. The index into this list is the same index that _active,
    /// _discounts and the tab buttons use.
    /// </summary>
    private readonly List<ObservableCollection<CartLine>> _carts = new();
    /// <summary>
    /// Discount per cart slot, parallel to _carts by index, where null means no discount.
    /// OnCartChanged resets a slot to null when its cart empties, so a finished or cleared cart
    /// never carries its discount into the next sale.
    /// </summary>
    private readonly CartDiscount?[] _discounts = new CartDiscount?[CartCount];
    /// <summary>
    /// Index of the cart that is shown and that scans, row commands and checkout act on. Only
    /// SwitchCart changes it.
    /// </summary>
    private int _active;

    /// <summary>
    /// "4*1234567890123" yazıldıysa bir sonraki ürün 4 adet eklenir; ürün okutulunca adet sıfırlanır.
    /// </summary>
    private int? _multiplier;
    /// <summary>
    /// Matches one to three digits, optional spaces, one of *, x, X or ×, and then captures the
    /// rest. For "4*8690001" group 1 is "4" and group 2 is "8690001". For "12 x" group 2 is empty,
    /// which only arms the multiplier. Limiting the count to three digits keeps int.Parse in Submit
    /// from overflowing.
    /// </summary>
    private static readonly Regex MultiplierPattern = new(@"^(\d{1,3})\s*[*xX×]\s*(.*)$");

    /// <summary>
    /// Builds all carts before anything reads Cart, subscribing each one to OnCartChanged. It ends
    /// with SwitchCart(0) so the grid, tabs and totals start on the first cart. External change
    /// events from settings, products and images are routed through Dispatcher.BeginInvoke, so the
    /// control updates run later on this view's dispatcher instead of inside the raiser's call.
    /// </summary>
    public SalesView()
    {
        InitializeComponent();
        for (var i = 0; i < CartCount; i++)
        {
            var cart = new ObservableCollection<CartLine>();
            cart.CollectionChanged += OnCartChanged;
            _carts.Add(cart);
        }

        // This assignment happens before the control is loaded. If it raises the toggle handler,
        // OnPrintToggle returns early because IsLoaded is still false, so the initial value is not
        // written back to settings.
        PrintToggle.IsChecked = AppSettings.Current.ReceiptAutoPrint;

        // Ayarlar ekranından değiştirilirse burada da görünsün.
        AppSettings.Saved += () => Dispatcher.BeginInvoke(() =>
        {
            if (PrintToggle.IsChecked != AppSettings.Current.ReceiptAutoPrint)
                PrintToggle.IsChecked = AppSettings.Current.ReceiptAutoPrint;
        });

        // The hint text acts as a placeholder and shows only while the scan box is empty.
        ScanBox.TextChanged += (_, __) =>
            ScanHint.Visibility = ScanBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Preview events on the whole view see keys and text before child controls do. That is how
        // the shortcuts and the redirect into the scan box work wherever focus sits inside the
        // view.
        PreviewKeyDown += OnViewKeyDown;
        PreviewTextInput += OnViewTextInput;

        Loaded += (_, __) => { ReloadQuick(); FocusScan(); };
        // Reloading on becoming visible picks up favorites edited on other screens while this view
        // was hidden, in addition to the Changed events below.
        IsVisibleChanged += (_, __) => { if (IsVisible) { ReloadQuick(); FocusScan(); } };

        ProductRepository.Changed += () => Dispatcher.BeginInvoke(ReloadQuick);
        ProductImages.Changed += () => Dispatcher.BeginInvoke(ReloadQuick);

        // ApplyQuickVisibility itself calls ReloadQuick, so the quick menu is built here once,
        // even before Loaded.
        ApplyQuickVisibility();
        SwitchCart(0);
    }

    /// <summary>
    /// Resolves through _active on every read, so each use gets whichever cart is active at that
    /// moment.
    /// </summary>
    private ObservableCollection<CartLine> Cart => _carts[_active];

    /// <summary>Çıkmadan önce açık sepet kaldı mı — kaldıysa önce sorayım ("bekletilenler gitsin mi?").</summary>
    public bool HasOpenCarts => _carts.Any(c => c.Count > 0);

    public void FocusScan()
    {
        // Queued on the dispatcher instead of run at once, so focus is set after the calling
        // handler, and any dialog it showed, has returned. Focus sets logical focus and
        // Keyboard.Focus sets keyboard focus.
        Dispatcher.BeginInvoke(() => { ScanBox.Focus(); System.Windows.Input.Keyboard.Focus(ScanBox); });
    }

    private void SwitchCart(int index)
    {
        // Rebinds the grid and redraws tabs and totals. The armed multiplier and the scan box text
        // are left untouched, so a pending "×n" carries over to the other cart.
        _active = index;
        CartGrid.ItemsSource = Cart;
        RefreshTabs();
        UpdateTotals();
        FocusScan();
    }

    private void RefreshTabs()
    {
        // Tabs are rebuilt from scratch on each call, which keeps the active style and the counts
        // current. The count is rows, not pieces: two lines of three pieces each show "(2)".
        CartTabs.Items.Clear();
        for (var i = 0; i < CartCount; i++)
        {
            // A per-iteration copy of i. The for-loop variable is shared, so capturing it directly
            // would give every Click handler the final value 3.
            var index = i;
            var count = _carts[i].Count;
            var tab = new Button
            {
                Content = count > 0 ? $"Sepet {i + 1}  ({count})" : $"Sepet {i + 1}",
                Style = (Style)FindResource(i == _active ? "PrimaryButton" : "GhostButton"),
                Height = 36,
                MinWidth = 104,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = $"Alt+{i + 1}",
            };
            tab.Click += (_, __) => SwitchCart(index);
            CartTabs.Items.Add(tab);
        }
    }

    private void OnCartChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Hooks each added line and unhooks each removed one, so price or quantity edits on any
        // line trigger UpdateTotals. A Move lists the same item in both NewItems and OldItems, so
        // a moved line stays hooked exactly once.
        if (e.NewItems != null)
            foreach (CartLine line in e.NewItems)
                line.PropertyChanged += OnLineChanged;
        if (e.OldItems != null)
            foreach (CartLine line in e.OldItems)
                line.PropertyChanged -= OnLineChanged;

        // Sepet tamamen boşaldıysa indirim de gitsin; yoksa eski bir sepetin indirimi yeni sepette çıkar.
        if (sender is ObservableCollection<CartLine> changed && changed.Count == 0)
            _discounts[_carts.IndexOf(changed)] = null;
        // UpdateTotals always reads the active cart, whichever cart raised the event. The tab
        // labels are what show the counts of the other carts.
        UpdateTotals();
        RefreshTabs();
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e) => UpdateTotals();

    /// <summary>
    /// Gross total in kuruş of the active cart, summed from each line's LineTotalKurus and
    /// recomputed on every read.
    /// </summary>
    private long ItemsTotal => Cart.Sum(l => l.LineTotalKurus);

    /// <summary>
    /// Passes the current gross to the active slot's discount, so the discount amount is recomputed
    /// whenever the cart changes. Without a discount it is zero.
    /// </summary>
    private long DiscountTotal => _discounts[_active]?.Of(ItemsTotal) ?? 0;

    private void UpdateTotals()
    {
        var gross = ItemsTotal;
        var discount = DiscountTotal;
        TotalText.Text = Fmt.Tl(gross - discount);
        DiscountText.Visibility = discount > 0 ? Visibility.Visible : Visibility.Collapsed;
        DiscountText.Text = "Ara toplam " + Fmt.Tl(gross) + " · İndirim −" + Fmt.Tl(discount);

        // A weighed line counts as one item and a piece line as its whole units, using integer
        // division. For example, 2 500 milli on a piece line counts 2, and a 0,750 kg line counts
        // 1.
        var pieces = Cart.Sum(l => l.IsWeighed ? 1 : l.QuantityMilli / 1000);
        CountText.Text = $"{pieces} ürün · {Cart.Count} satır";
        EmptyState.Visibility = Cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- giriş

    private void OnScanKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter submits from here, and this is the only path that passes fromReader as true.
        // The double-read check therefore applies to scanner-style input but not to the Add
        // button.
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            // The box is cleared before Submit, so it is already empty for the next scan even when
            // Submit returns early or AddCodeAsync is still waiting for a price.
            var code = ScanBox.Text.Trim();
            ScanBox.Clear();
            Submit(code, fromReader: true);
        }
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var code = ScanBox.Text.Trim();
        ScanBox.Clear();
        Submit(code);
        FocusScan();
    }

    private void Submit(string text, bool fromReader = false)
    {
        // Blank input is ignored and leaves any armed multiplier in place.
        if (text.Length == 0) return;

        // "4*barkod" önekiyle aynı ürün 4 adet eklenir.
        var multiply = MultiplierPattern.Match(text);
        // core is the code without any prefix and is used only for the double-read check. "4*123"
        // and "123" share the core "123".
        var core = multiply.Success ? multiply.Groups[2].Value.Trim() : text;

        // Okuyucu aynı barkodu ikinci kez yolladıysa (çift okutma) hatırlatıp geç,
        // yeni bir satıra DÜŞME — eskiden her çift okutmada "Bilinmeyen ürün" açılıyordu.
        if (fromReader && core.Length > 0 && !ScanGuard.Accept(core) && !multiply.Success)
        {
            // ScanGuard.Accept is evaluated before the multiplier test, so it is consulted for
            // prefixed scans too. Only a plain code that it rejects is dropped here; a prefixed
            // one goes on.
            Status("Aynı barkod hemen tekrar okundu, ikinci okuma sayılmadı. Bir adet daha eklemek için + tuşuna basın.");
            return;
        }

        if (multiply.Success)
        {
            // Group 1 has at most three digits, so this cannot overflow. "0*…" gives 0 and is
            // refused with the error sound.
            var count = int.Parse(multiply.Groups[1].Value);
            if (count < 1) { Sounds.Error(); Status("Adet en az 1 olmalı."); return; }
            // The multiplier is stored before the rest is examined, so "3*" alone arms ×3 for the
            // next addition. That addition can be a scan, a quick tile, a search result or a
            // manual amount.
            SetMultiplier(count);
            text = multiply.Groups[2].Value.Trim();
            if (text.Length == 0) return;
        }

        // Barcodes printed on receipts open that sale's receipt dialog instead of adding a
        // product. Since no line is added, any armed multiplier is dropped.
        if (ReceiptCodes.IsSaleBarcode(text))
        {
            ClearMultiplier();
            OpenReceipt(ReceiptCodes.SaleIdOf(text));
            return;
        }
        // The call is not awaited, so the scan box stays responsive while a suggestion loads, and
        // later scans can run before this one finishes.
        _ = AddCodeAsync(text);
    }

    private async Task AddCodeAsync(string code)
    {
        // The multiplier is taken first, so it is used up even when the code resolves to a weighed
        // product, whose quantity comes from the match instead.
        var multiplier = TakeMultiplier();

        var match = CatalogService.Resolve(code);
        if (match != null)
        {
            // For a catalog hit, a weighed product takes its quantity from the match; any other
            // product takes multiplier × 1000 milli, so ×4 becomes 4 000.
            AddProduct(match.Product, match.Product.IsWeighed ? match.QuantityMilli : multiplier * 1000);
            return;
        }

        // Ürünler'de yok — aynı kod yeniden okutulduysa ikinci satır açma, o satırı artır.
        var existing = Cart.FirstOrDefault(l => l.Barcode == code && !l.InCatalog);
        if (existing != null)
        {
            existing.QuantityMilli += multiplier * 1000;
            MoveToTop(existing);
            Sounds.ScanOk();
            return;
        }

        // The placeholder is inserted at once and flagged Loading, which makes Checkout and
        // EditPrice wait until the suggestion fills it in.
        var line = new CartLine { Barcode = code, Name = "Fiyat alınıyor…", Loading = true, QuantityMilli = multiplier * 1000 };
        Cart.Insert(0, line);
        Sounds.ScanNew();

        // After the await, updates go to the captured line object rather than through Cart. They
        // land on the right line even if another cart became active in the meantime.
        var suggestion = await CatalogService.SuggestAsync(code);
        line.Loading = false;
        // Without a suggestion, the name becomes "Barkod " plus the code and the price becomes 0.
        // SavePrice and OnSaveToCatalogMenu treat that prefix as a placeholder name.
        line.Name = suggestion?.Name ?? "Barkod " + code;
        line.UnitPriceKurus = suggestion?.PriceKurus ?? 0;
        ShowLast(line.Name, line.UnitPriceKurus);

        if (line.NeedsPrice)
        {
            Sounds.Error();
            Status("Fiyat bulunamadı — satıra çift tıklayıp fiyat girin.");
        }
        else
        {
            Status("Önerilen fiyat eklendi. Kalıcı yapmak için sağ tık → Kataloğa kaydet.");
        }
    }

    /// <summary>
    /// A piece product merges into an existing catalog line with the same barcode, which is then
    /// moved to the top. A weighed product always gets a new line.
    /// </summary>
    public void AddProduct(Product product, int quantityMilli = 1000)
    {
        if (!product.IsWeighed)
        {
            var line = Cart.FirstOrDefault(l => l.InCatalog && l.Barcode == product.Barcode && !l.IsWeighed);
            if (line != null)
            {
                line.QuantityMilli += quantityMilli;
                MoveToTop(line);
                Sounds.ScanOk();
                ShowLast(product.Name, product.PriceKurus);
                return;
            }
        }

        // New lines go to index 0, so the grid lists the newest first; Checkout and DraftSale
        // reverse this back to scan order. A weighed product arriving with exactly 1000 milli is
        // asked for its weight through AskWeight. Callers such as AddQuick pass 1000 for weighed
        // items, and a cancelled prompt becomes 0.
        Cart.Insert(0, new CartLine
        {
            Barcode = product.Barcode,
            Name = product.Name,
            Unit = product.Unit,
            UnitPriceKurus = product.PriceKurus,
            QuantityMilli = product.IsWeighed && quantityMilli == 1000 ? AskWeight(product) ?? 0 : quantityMilli,
            VatRate = product.VatRate,
            InCatalog = true,
        });
        // A zero-quantity line is inserted and then removed. A cancelled weight prompt leaves no
        // line but still raises two collection changes.
        if (Cart[0].QuantityMilli <= 0) { Cart.RemoveAt(0); return; }

        Sounds.ScanOk();
        ShowLast(product.Name, product.PriceKurus);
    }

    private int? AskWeight(Product product)
    {
        // Returns null on cancel, on unparsable input, or on a value that is not positive. Dots
        // are turned into commas before parsing with Fmt.Tr, so a dot is read the same as a comma;
        // "0,750" gives 750 milli.
        var raw = Dialogs.Prompt(Window.GetWindow(this), "Ağırlık", $"{product.Name} — kaç kg?", "1,000");
        if (raw == null) return null;
        if (!decimal.TryParse(raw.Replace('.', ','), NumberStyles.Number, Fmt.Tr, out var kg) || kg <= 0) return null;
        // Math.Round on decimal rounds halves to even, so 1,2345 kg becomes 1234.5 and then 1234
        // milli.
        return (int)Math.Round(kg * 1000m);
    }

    private int AskCount(string name)
    {
        var raw = Dialogs.Prompt(Window.GetWindow(this), "Adet", $"{name} — kaç adet?", "2");
        // A cancel, a non-number or a value below 1 all return 0, which the caller treats as
        // adding nothing.
        return int.TryParse(raw?.Trim(), out var n) && n > 0 ? n : 0;
    }

    private void SetMultiplier(int count)
    {
        // The value stays armed until TakeMultiplier uses it or ClearMultiplier drops it, which
        // happens on Escape or on a receipt barcode.
        _multiplier = count;
        MultiplierText.Text = "×" + count;
        MultiplierChip.Visibility = Visibility.Visible;
        Status($"Sonraki ürün {count} adet eklenecek. Esc ile iptal.");
    }

    private int TakeMultiplier()
    {
        // Returns 1 when nothing is armed and always disarms, so a multiplier applies to exactly
        // one addition.
        var m = _multiplier ?? 1;
        ClearMultiplier();
        return m;
    }

    private void ClearMultiplier()
    {
        _multiplier = null;
        MultiplierChip.Visibility = Visibility.Collapsed;
    }

    private void MoveToTop(CartLine line)
    {
        var index = Cart.IndexOf(line);
        // The line is moved only if it is not already first. Selecting it lets the numeric keypad
        // + and − keys act on it right away.
        if (index > 0) Cart.Move(index, 0);
        CartGrid.SelectedItem = line;
    }

    private void ShowLast(string name, long priceKurus)
    {
        LastName.Text = "Son okutulan: " + name;
        // A zero price shows as "Fiyat yok" instead of a zero amount.
        LastPrice.Text = priceKurus > 0 ? Fmt.Tl(priceKurus) : "Fiyat yok";
    }

    private void Status(string text) => StatusText.Text = text;

    // ---------------------------------------------------------------- hızlı menü

    private void ReloadQuick()
    {
        // Rebuilds every tile from the current favorites list; tiles are never updated in place.
        var favorites = ProductRepository.Favorites();
        QuickPanel.Children.Clear();

        // Menüde resimli ürün varsa bütün karolar uzun olsun.
        var anyPicture = favorites.Any(p => ProductImages.Get(p.Barcode) != null);
        for (var i = 0; i < favorites.Count; i++)
            QuickPanel.Children.Add(QuickTile(favorites, i, anyPicture));

        var empty = favorites.Count == 0;
        // The manage button and the hint appear only when the menu is enabled and has favorites.
        var visible = AppSettings.Current.QuickMenuVisible && !empty;
        QuickManageButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        QuickHint.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        if (empty)
        {
            QuickPanel.Children.Add(new TextBlock
            {
                Text = "Ekmek, su, poşet gibi sık satılan ürünleri buraya ekleyin; tek tıkla sepete girer. Barkodu olmayan ürünler için kod otomatik verilir.",
                TextWrapping = TextWrapping.Wrap,
                Width = 330,
                Margin = new Thickness(2, 6, 12, 8),
                Foreground = (Brush)FindResource("MutedBrush"),
            });
        }

        // The "+ Ürün ekle" tile is always last and takes the same height as the product tiles.
        QuickPanel.Children.Add(AddTile(anyPicture));
    }

    /// <summary>Bütün karolar aynı boyda.</summary>
    private FrameworkElement QuickTile(System.Collections.Generic.IReadOnlyList<Product> all, int index, bool tall)
    {
        // The full list and the index are passed along so the context menu can reorder this
        // product relative to its neighbours.
        var product = all[index];
        var picture = ProductImages.Get(product.Barcode);

        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (picture != null)
        {
            content.Children.Add(new Image
            {
                Source = picture, Height = 46, MaxWidth = 104,
                Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 3),
            });
            // Requests high-quality scaling for the picture shrunk to 46 pixels high.
            RenderOptions.SetBitmapScalingMode(content.Children[0], BitmapScalingMode.HighQuality);
        }
        content.Children.Add(new TextBlock
        {
            Text = product.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            MaxHeight = 36,
        });
        var price = new TextBlock
        {
            Text = Fmt.Tl(product.PriceKurus) + (product.IsWeighed ? "/kg" : ""),
            FontSize = 12.5,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // A resource reference instead of a fixed brush, so a later change to that brush resource
        // restyles existing tiles.
        price.SetResourceReference(TextBlock.ForegroundProperty, "BrandDarkBrush");
        content.Children.Add(price);

        var tile = new Button
        {
            Content = content,
            Style = (Style)FindResource("GhostButton"),
            Width = 124,
            Height = tall ? 100 : 64,
            Padding = new Thickness(6, 2, 6, 2),
            ToolTip = $"{product.Name}\n{Fmt.Tl(product.PriceKurus)}{(product.IsWeighed ? "/kg" : "")}\nKod: {product.Barcode}\nKöşedeki kamera: resim · sağ tık: adet, düzenle, taşı, çıkar",
        };
        tile.SetResourceReference(Control.BackgroundProperty, "BrandSoftBrush");
        // The click keeps only the barcode. AddQuick reads the product again at click time, so the
        // current stored product is used.
        tile.Click += (_, __) => AddQuick(product.Barcode);
        tile.ContextMenu = QuickTileMenu(all, index);

        // Resim ekleme/değiştirme köşedeki ufak bir simgeden; sağ tık menüsünde de var.
        var badge = PictureUi.Badge(picture == null ? "Resim ekle" : "Resmi değiştir", () => { PickQuickImage(product); FocusScan(); });
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(0, -9, -9, 0);

        var cell = new Grid { Margin = QuickSlot };
        cell.Children.Add(tile);
        cell.Children.Add(badge);
        // With a picture, the badge shows only while the mouse is over the cell. Hidden, unlike
        // Collapsed, keeps its space so the tile does not shift. Without a picture the badge stays
        // visible.
        if (picture != null)
        {
            badge.Visibility = Visibility.Hidden;
            cell.MouseEnter += (_, __) => badge.Visibility = Visibility.Visible;
            cell.MouseLeave += (_, __) => badge.Visibility = Visibility.Hidden;
        }
        return cell;
    }

    /// <summary>
    /// Shared by product tiles and the add tile so all of them line up with the same spacing.
    /// </summary>
    private static readonly Thickness QuickSlot = new(0, 10, 12, 0);

    private Button AddTile(bool tall)
    {
        var tile = new Button
        {
            Content = new TextBlock { Text = "+ Ürün ekle", FontSize = 13, FontWeight = FontWeights.SemiBold },
            Style = (Style)FindResource("GhostButton"),
            Width = 124,
            Height = tall ? 100 : 64,
            Margin = QuickSlot,
        };
        tile.SetResourceReference(Control.ForegroundProperty, "BrandDarkBrush");
        tile.Click += OnQuickAddClick;
        return tile;
    }

    /// <summary>
    /// A null path means the picker was cancelled. Any exception from SetFromFile is reported as an
    /// unreadable image file instead of propagating.
    /// </summary>
    private void PickQuickImage(Product product)
    {
        var path = PictureUi.PickFile(Window.GetWindow(this), $"{product.Name} — resim seç");
        if (path == null) return;
        try
        {
            ProductImages.SetFromFile(product.Barcode, path);
            Status($"{product.Name} için resim eklendi.");
        }
        catch (System.Exception)
        {
            Sounds.Error();
            Status("Bu dosya açılamadı. PNG, JPG, BMP veya GIF seçin.");
        }
    }

    /// <summary>Hızlı satışın açıklaması olmadığı için karonun üzerindeki her özellik buradan da verilebilsin diye var.</summary>
    private ContextMenu QuickTileMenu(System.Collections.Generic.IReadOnlyList<Product> all, int index)
    {
        // Index positions refer to the list as it was when this tile was built.
        var product = all[index];
        var menu = new ContextMenu();
        // Wraps each action so that every menu item also refocuses the scan box after it runs.
        MenuItem Item(string header, System.Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, __) => { action(); FocusScan(); };
            return item;
        }
        // Takes the product out of its slot, inserts it at the target in a barcode list, and saves
        // the whole order. With [A,B,C] and index 2, Move(1) gives [A,C,B]; with index 0, Move(1)
        // gives [B,A,C].
        void Move(int to)
        {
            var barcodes = all.Select(p => p.Barcode).ToList();
            barcodes.RemoveAt(index);
            barcodes.Insert(to, product.Barcode);
            ProductRepository.SetFavoriteOrder(barcodes);
        }

        menu.Items.Add(Item("Adet yazarak ekle…", () =>
        {
            var count = AskCount(product.Name);
            // Adds count × 1000 milli directly and leaves any armed multiplier untouched. For a
            // weighed product a count of 1 gives 1000, which AddProduct treats as a request for
            // the weight.
            if (count > 0) AddProduct(product, count * 1000);
        }));
        menu.Items.Add(Item("Ürünü düzenle (ad, fiyat)…", () => EditProduct(product.Barcode)));

        var hasPicture = ProductImages.Get(product.Barcode) != null;
        menu.Items.Add(Item(hasPicture ? "Resmi değiştir…" : "Resim ekle…", () => PickQuickImage(product)));
        if (hasPicture)
            menu.Items.Add(Item("Resmi kaldır", () => ProductImages.Remove(product.Barcode)));

        menu.Items.Add(new Separator());
        // The enabled flags stop the first tile from moving earlier and the last tile from moving
        // later, keeping the Move targets inside the list.
        menu.Items.Add(Item("◀ Öne al", () => Move(index - 1), index > 0));
        menu.Items.Add(Item("Sona at ▶", () => Move(index + 1), index < all.Count - 1));
        menu.Items.Add(Item("En başa al", () => Move(0), index > 0));

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Hızlı menüden çıkar", () => ProductRepository.SetFavorite(product.Barcode, false)));
        return menu;
    }

    private void AddQuick(string barcode)
    {
        // A tile whose product has since disappeared from the repository only triggers a rebuild
        // of the menu.
        var product = ProductRepository.Find(barcode);
        if (product == null) { ReloadQuick(); return; }

        // Weighed products pass 1000 so AddProduct asks for the weight, and they leave the
        // multiplier armed. Piece products use it up.
        if (product.IsWeighed) AddProduct(product, 1000);
        else AddProduct(product, TakeMultiplier() * 1000);
        FocusScan();
    }

    private void EditProduct(string barcode)
    {
        var product = ProductRepository.Find(barcode);
        if (product == null) return;
        // Opens a modal editor owned by this window. Any tile refresh afterwards comes from
        // ProductRepository.Changed, which the constructor wires to ReloadQuick.
        new ProductEditorWindow(product, false) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void OnQuickAddClick(object sender, RoutedEventArgs e)
    {
        SaleDialogs.QuickProduct(Window.GetWindow(this));
        // Rebuilds the tiles once the dialog closes, whatever the dialog changed.
        ReloadQuick();
        FocusScan();
    }

    private void OnQuickManageClick(object sender, RoutedEventArgs e)
    {
        SaleDialogs.ManageQuick(Window.GetWindow(this));
        ReloadQuick();
        FocusScan();
    }

    private void OnQuickToggleClick(object sender, RoutedEventArgs e)
    {
        // The flag is flipped and saved at once, so the choice persists.
        AppSettings.Current.QuickMenuVisible = !AppSettings.Current.QuickMenuVisible;
        AppSettings.Current.Save();
        ApplyQuickVisibility();
        FocusScan();
    }

    private void ApplyQuickVisibility()
    {
        var show = AppSettings.Current.QuickMenuVisible;
        // ReloadQuick also reads this setting to decide on the manage button and the hint.
        QuickScroll.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        QuickAddButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        QuickToggle.Content = show ? "Gizle" : "Hızlı menüyü göster";
        ReloadQuick();
    }

    // ---------------------------------------------------------------- satır işlemleri

    private void OnMinusClick(object sender, RoutedEventArgs e) => ChangeQty((sender as FrameworkElement)?.Tag as CartLine, -1);
    /// <summary>
    /// Row buttons carry their CartLine in Tag. A missing or different Tag becomes null, which
    /// ChangeQty ignores.
    /// </summary>
    private void OnPlusClick(object sender, RoutedEventArgs e) => ChangeQty((sender as FrameworkElement)?.Tag as CartLine, +1);

    private void ChangeQty(CartLine? line, int direction)
    {
        if (line == null) return;
        // Reaching zero or below removes the line. For example, 0,050 kg minus one step gives −50
        // and the line goes, while 0,150 kg gives 50 and the line stays.
        var step = line.IsWeighed ? 100 : 1000; // 0,1 kg veya 1 adet
        var next = line.QuantityMilli + direction * step;
        if (next <= 0) Cart.Remove(line);
        else line.QuantityMilli = next;
        FocusScan();
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is CartLine line) Cart.Remove(line);
        FocusScan();
    }

    private void OnCartDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Silme, adet ve indirim düğmeleri de "satır" sayılıyordu; üzerlerine tıklayınca
        // hem o işlem hem de fiyat düzenleme açılıyordu.
        if (VisualTree.Ancestor<ButtonBase>(e.OriginalSource) != null) return;
        // Walks up from the clicked element to its DataGridRow to find which line to reprice.
        if (VisualTree.Ancestor<DataGridRow>(e.OriginalSource)?.Item is CartLine line) EditPrice(line);
    }

    private void OnCartKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && CartGrid.SelectedItem is CartLine line)
        {
            Cart.Remove(line);
            // Marking the key handled keeps Delete from travelling further once a line has been
            // removed.
            e.Handled = true;
            FocusScan();
        }
    }

    /// <summary>
    /// Uses the grid selection; EditPrice ignores a null selection.
    /// </summary>
    private void OnEditPriceMenu(object sender, RoutedEventArgs e) => EditPrice(CartGrid.SelectedItem as CartLine);

    private void OnEditQtyMenu(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is not CartLine line) return;
        var suffix = line.IsWeighed ? "Kilogram (ör. 0,750)" : "Adet";
        // Pieces are shown as a whole number and weights with three decimals, so the prompt opens
        // on the current value.
        var current = line.IsWeighed
            ? (line.QuantityMilli / 1000m).ToString("0.000", Fmt.Tr)
            : (line.QuantityMilli / 1000).ToString();
        // Pieces are rounded to whole units before scaling, so "2,6" gives 3 000 milli. Weights
        // are rounded to the milli, so "0,7504" gives 750.
        var raw = Dialogs.Prompt(Window.GetWindow(this), "Miktar", suffix, current);
        // A value that rounds to zero (half a piece) or past the int range leaves the line as it was.
        if (raw != null && decimal.TryParse(raw.Replace('.', ','), NumberStyles.Number, Fmt.Tr, out var v)
            && (line.IsWeighed ? Math.Round(v * 1000m) : Math.Round(v) * 1000) is > 0 and <= int.MaxValue and var q)
            line.QuantityMilli = (int)q;
        FocusScan();
    }

    private void EditPrice(CartLine? line)
    {
        if (line == null) return;
        // A line still loading would have a typed price overwritten when its suggestion arrives,
        // so editing waits.
        if (line.Loading)
        {
            Status("Fiyat alınıyor, bir saniye…");
            return;
        }
        var raw = Dialogs.Prompt(
            Window.GetWindow(this),
            "Fiyat",
            line.Name,
            line.UnitPriceKurus > 0 ? Fmt.Plain(line.UnitPriceKurus) : "");
        // A null result leaves the line untouched.
        var price = Fmt.ParseTl(raw);
        if (price != null)
        {
            // The line keeps the new price even if SavePrice below fails to store it.
            line.UnitPriceKurus = price.Value;
            // Barkodu olan satırda fiyat Ürünler'e de yansısın; yoksa aynı ürünü yeniden
            // okutunca eski fiyat çıkıyordu.
            if (line.Barcode.Length > 0) SavePrice(line);
        }
        FocusScan();
    }

    /// <summary>
    /// Ürünler'de olmayan (internetten bulunan ya da hiç tanımlanmamış) ürün artık
    /// "geçici" değil — satışa girdiyse kataloğa da düşsün, sonraki okutmada aynısı çıksın.
    /// Varsa zaten ürünü olan bir ürünün fiyatını elle değiştirmek o ürünü de günceller.
    /// </summary>
    private void SavePrice(CartLine line)
    {
        // Handles three cases. A missing product is built from the line. A stored product with the
        // same price only marks the line as catalog and adopts the stored name. A different price
        // is written to the stored product.
        var existing = ProductRepository.Find(line.Barcode);
        var previousPrice = existing?.PriceKurus;
        if (existing == null)
            existing = new Product { Barcode = line.Barcode, Name = line.Name, PriceKurus = line.UnitPriceKurus, Unit = line.Unit, VatRate = line.VatRate };
        else if (existing.PriceKurus == line.UnitPriceKurus)
        {
            line.InCatalog = true;
            line.Name = existing.Name;
            return;
        }

        // The earlier positive price is kept as OldPriceKurus, so changing 1250 to 1400 stores
        // 1250. For a product just built from the line the prices are equal and nothing is stored.
        if (existing.PriceKurus != line.UnitPriceKurus && existing.PriceKurus > 0)
            existing.OldPriceKurus = existing.PriceKurus;
        existing.PriceKurus = line.UnitPriceKurus;

        try
        {
            ProductRepository.Save(existing, null);
        }
        catch (System.Exception ex)
        {
            Sounds.Error();
            Status("Fiyat Ürünler'e kaydedilemedi: " + ex.Message);
            // On failure the line stays outside the catalog, and the status shows the exception
            // message.
            return;
        }
        // Once marked, the line is no longer merged by AddCodeAsync, which only merges non-catalog
        // lines; AddProduct's merge now applies to it.
        line.InCatalog = true;
        var suffix = existing.IsWeighed ? "/kg" : "";
        // previousPrice is null only when the product did not exist before, and that decides
        // between the "updated" and "saved" messages. A placeholder "Barkod " name also gets a
        // hint to rename the product.
        Status(previousPrice.HasValue
            ? $"{existing.Name}: fiyat Ürünler'de de güncellendi ({Fmt.Tl(previousPrice.Value)}{suffix} → {Fmt.Tl(existing.PriceKurus)}{suffix})."
            : $"{existing.Name} Ürünler'e {Fmt.Tl(existing.PriceKurus)}{suffix} fiyatla kaydedildi." +
              (existing.Name.StartsWith("Barkod ", StringComparison.Ordinal) ? " Adını Ürünler ekranından yazabilirsiniz." : ""));
    }

    private void OnSaveToCatalogMenu(object sender, RoutedEventArgs e)
    {
        // Needs a selected line with a barcode; lines without one have nothing to store under.
        if (CartGrid.SelectedItem is not CartLine line || line.Barcode.Length == 0) return;
        var existing = ProductRepository.Find(line.Barcode);
        Product product;
        // Kasiyer ürün açarken adı biliyor olabilir ama hiç teklif almamış olabilir
        // (satır elle eklendi, internetten önermedik). O zaman boş yerine sepetteki
        // adı önersin ki her seferinde yeniden elle yazmak gerekmesin.
        if (existing != null) product = existing;
        else product = new Product
        {
            Barcode = line.Barcode,
            Name = line.Name.StartsWith("Barkod ", StringComparison.Ordinal) ? "" : line.Name,
            PriceKurus = line.UnitPriceKurus,
            Unit = line.Unit,
        };

        // The second argument is true when the line is not yet in the catalog. Only a confirmed
        // dialog that returns a Result updates the line.
        var editor = new ProductEditorWindow(product, !line.InCatalog) { Owner = Window.GetWindow(this) };
        if (editor.ShowDialog() == true && editor.Result is { } saved)
        {
            line.Name = saved.Name;
            line.UnitPriceKurus = saved.PriceKurus;
            line.InCatalog = true;
        }
        FocusScan();
    }

    private void OnPinMenu(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is not CartLine line) return;
        // Pinning requires the line to be a catalog line and the product to exist in the
        // repository, so only stored products become tiles.
        if (!line.InCatalog || line.Barcode.Length == 0 || ProductRepository.Find(line.Barcode) == null)
        {
            Status("Önce sağ tık → Kataloğa kaydet ile ürünü kaydedin.");
            return;
        }
        ProductRepository.SetFavorite(line.Barcode, true);
        Status($"{line.Name} hızlı menüye eklendi.");
        FocusScan();
    }

    private void OnRemoveMenu(object sender, RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is CartLine line) Cart.Remove(line);
        FocusScan();
    }

    // ---------------------------------------------------------------- ödeme

    private void OnCashClick(object sender, RoutedEventArgs e) => Checkout(PaymentTypes.Cash);
    private void OnCardClick(object sender, RoutedEventArgs e) => Checkout(PaymentTypes.Card);
    private void OnSplitClick(object sender, RoutedEventArgs e) => Checkout(PaymentTypes.Split);
    private void OnCreditClick(object sender, RoutedEventArgs e) => Checkout(PaymentTypes.Credit);

    /// <summary>
    /// The guards run in order: an empty cart, lines still loading, lines without a price, then the
    /// license check. Totals are taken before any dialog opens.
    /// </summary>
    private void Checkout(string paymentType)
    {
        if (Cart.Count == 0) return;
        if (Cart.Any(l => l.Loading)) { Status("Fiyatlar yükleniyor, bir saniye…"); return; }
        if (Cart.Any(l => l.NeedsPrice)) { Sounds.Error(); Status("Fiyatı olmayan satır var. Çift tıklayıp fiyat girin."); return; }
        if (!Talrivo.Desktop.License.LicenseManager.CanOperate) { Sounds.Error(); Status("Abonelik süresi dolmuş. Ayarlar → Lisans bölümünden yenileyin."); return; }

        var discount = DiscountTotal;
        var total = ItemsTotal - discount;
        // Card and credit sales record the exact total as paid; only the cash and split dialogs
        // can change it.
        var paid = total;
        long cardKurus = 0;
        Customer? customer = null;

        if (paymentType == PaymentTypes.Cash || paymentType == PaymentTypes.Split)
        {
            var owner = Window.GetWindow(this);
            var tender = paymentType == PaymentTypes.Cash
                ? Dialogs.Payment(owner, total)
                : Dialogs.SplitPayment(owner, total);
            if (tender == null) { FocusScan(); return; }

            // Kart hiç geçmediyse düz nakit satışı olsun.
            paymentType = tender.CardKurus > 0 ? PaymentTypes.Split : PaymentTypes.Cash;
            cardKurus = tender.CardKurus;
            paid = tender.CardKurus + tender.CashKurus;
        }
        else if (paymentType == PaymentTypes.Credit)
        {
            // Veresiye için müşteri seçilir; seçilmezse satış yapılmaz.
            customer = CustomerDialogs.Pick(Window.GetWindow(this), total);
            // Cancelling the customer choice aborts before anything is stored.
            if (customer == null) { FocusScan(); return; }
        }

        // Para üstü diyalogdan veriliyor; fişte de yazsın.
        var sale = new SaleRecord
        {
            PaymentType = paymentType,
            PaidKurus = paid,
            CardKurus = cardKurus,
            DiscountKurus = discount,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name,
            Items = Cart.Reverse().Select(l => l.ToSaleLine()).ToList(),
        };
        // Items are built in reverse, so the record lists lines in scan order while the grid shows
        // the newest first. The print flag is read from the toggle at this moment.
        var result = SaleService.Complete(sale, PrintToggle.IsChecked == true);

        Sounds.SaleDone();
        // Clearing empties only the active cart. Through OnCartChanged this also drops its
        // discount and refreshes the tabs and totals.
        Cart.Clear();
        // Change is computed only for cash and split and never goes below zero. A total of 4 750
        // paid with 5 000 gives 250, shown as "Para üstü"; with no change, the sale number and
        // total are shown instead.
        var change = paymentType == PaymentTypes.Cash || paymentType == PaymentTypes.Split
            ? Math.Max(0, paid - total) : 0;
        LastName.Text = change > 0 ? "Para üstü" : $"Satış #{result.SaleId}";
        LastPrice.Text = change > 0 ? Fmt.Tl(change) : Fmt.Tl(total);
        // The customer is read again after Complete, so the note shows the balance as stored after
        // this sale. Split sales list their card and cash parts instead.
        var balanceNote = customer != null && CustomerRepository.Get(customer.Id) is { } updated
            ? " · " + updated.Name + " borcu " + Fmt.Tl(updated.BalanceKurus)
            : sale.PaymentType == PaymentTypes.Split ? " · kart " + Fmt.Tl(sale.CardKurus) + " + nakit " + Fmt.Tl(sale.CashPartKurus) : "";
        Status($"Satış #{result.SaleId} tamamlandı · {Fmt.Tl(total)}{balanceNote}" +
               (result.PrintError != null ? " · Fiş yazdırılamadı: " + result.PrintError :
                result.Printed ? " · Fiş yazdırıldı" : ""));
        FocusScan();
    }

    // ---------------------------------------------------------------- diğer

    private void OnManualClick(object sender, RoutedEventArgs e) => AddManual();

    private void AddManual()
    {
        // The pattern price is > 0 rejects null, zero and negative amounts. The line is marked as
        // catalog, so AddCodeAsync's merge, which only takes non-catalog lines, never joins it.
        var raw = Dialogs.Prompt(Window.GetWindow(this), "Çeşitli tutar", "Tutar (TL)", "");
        var price = Fmt.ParseTl(raw);
        if (price is > 0)
        {
            Cart.Insert(0, new CartLine
            {
                Name = "Çeşitli",
                UnitPriceKurus = price.Value,
                QuantityMilli = TakeMultiplier() * 1000,
                InCatalog = true,
            });
            Sounds.ScanOk();
        }
        FocusScan();
    }

    private void OnSearchClick(object sender, RoutedEventArgs e) => SearchProduct();

    private void SearchProduct()
    {
        var product = Dialogs.PickProduct(Window.GetWindow(this));
        // As in AddQuick, a weighed product passes 1000 to trigger the weight prompt, and only
        // piece products use up the multiplier.
        if (product != null) AddProduct(product, product.IsWeighed ? 1000 : TakeMultiplier() * 1000);
        FocusScan();
    }

    private void OnPriceCheckClick(object sender, RoutedEventArgs e) => PriceCheck();

    private void PriceCheck()
    {
        // A found product is added normally. Otherwise a suggestion becomes a line built from the
        // checked code and the suggested price, like AddCodeAsync's result but with no Loading
        // phase.
        var result = SaleDialogs.PriceCheck(Window.GetWindow(this));
        var product = result?.Product;
        if (product != null)
        {
            AddProduct(product, product.IsWeighed ? 1000 : TakeMultiplier() * 1000);
        }
        else if (result?.Suggestion is { } suggestion)
        {
            var line = new CartLine
            {
                Barcode = result.Code,
                Name = suggestion.Name,
                UnitPriceKurus = suggestion.PriceKurus ?? 0,
                QuantityMilli = TakeMultiplier() * 1000,
            };
            Cart.Insert(0, line);
            Sounds.ScanNew();
            ShowLast(line.Name, line.UnitPriceKurus);
            Status(line.NeedsPrice
                ? "Fiyat yok — satıra çift tıklayıp fiyat girin."
                : "Önerilen fiyatla eklendi. Kalıcı yapmak için sağ tık → Kataloğa kaydet.");
        }
        FocusScan();
    }

    private void OnDiscountClick(object sender, RoutedEventArgs e) => EditDiscount();

    private void EditDiscount()
    {
        var subtotal = ItemsTotal;
        // A discount needs a positive subtotal to apply to.
        if (subtotal <= 0) { Status("Önce sepete ürün ekleyin."); return; }

        // The dialog receives the current discount so it can show and edit it. A null result means
        // cancel and changes nothing; an empty result clears the slot.
        var result = SaleDialogs.Discount(Window.GetWindow(this), subtotal, _discounts[_active]);
        if (result != null)
        {
            _discounts[_active] = result.IsEmpty ? null : result;
            UpdateTotals();
            Status(result.IsEmpty
                ? "İndirim kaldırıldı."
                : "İndirim: " + result.Describe() + " · −" + Fmt.Tl(result.Of(subtotal)));
        }
        FocusScan();
    }

    private void OnReturnClick(object sender, RoutedEventArgs e) => StartReturn();

    private void StartReturn()
    {
        var raw = Dialogs.Prompt(Window.GetWindow(this), "İade / değişim", "Fişteki barkodu okutun ya da fiş numarasını yazın", "");
        if (raw == null) { FocusScan(); return; }
        // A leading '#' is accepted, so "#1542" opens sale 1542. Sale barcodes are tested before
        // plain numbers.
        raw = raw.Trim().TrimStart('#');

        if (ReceiptCodes.IsSaleBarcode(raw))
            OpenReceipt(ReceiptCodes.SaleIdOf(raw));
        else if (long.TryParse(raw, out var id))
            OpenReceipt(id);
        else
        {
            Sounds.Error();
            Status("Fiş numarası anlaşılamadı.");
        }
        FocusScan();
    }

    private void OpenReceipt(long saleId)
    {
        // An unknown sale number only reports an error. A non-null text returned by the receipt
        // dialog is shown in the status line.
        var sale = SaleRepository.Get(saleId);
        if (sale == null)
        {
            Sounds.Error();
            Status($"Fiş #{saleId} bulunamadı.");
            FocusScan();
            return;
        }
        var result = SaleDialogs.ShowReceipt(Window.GetWindow(this), sale);
        if (result != null) Status(result);
        FocusScan();
    }

    private void OnCashDrawerClick(object sender, RoutedEventArgs e) => OpenCash();

    private void OpenCash()
    {
        CashDialog.Show(Window.GetWindow(this));
        FocusScan();
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        if (Cart.Count == 0) return;
        // Preview errors are reported in the status line instead of propagating.
        try { ReceiptPrinter.Preview(DraftSale()); }
        catch (System.Exception ex) { Sounds.Error(); Status("Önizleme açılamadı: " + ex.Message); }
        FocusScan();
    }

    /// <summary>Sepetteki barkodlu ürünleri etiket kuyruğuna atar.</summary>
    private void OnAddLabelsClick(object sender, RoutedEventArgs e)
    {
        var added = 0;
        // Lines without a barcode or still loading are skipped. Each line adds one label, whatever
        // its quantity.
        foreach (var line in Cart.Where(l => l.Barcode.Length > 0 && !l.Loading))
        {
            LabelQueue.Add(new LabelItem
            {
                Barcode = line.Barcode,
                Name = line.Name,
                PriceKurus = line.UnitPriceKurus,
                Unit = line.Unit,
            });
            added++;
        }
        Status(added > 0
            ? $"{added} ürün etiket kuyruğuna eklendi."
            : "Sepette barkodlu ürün yok.");
        FocusScan();
    }

    /// <summary>Önizleme için geçici satış; veritabanına yazılmaz (Id = 0).</summary>
    private SaleRecord DraftSale()
    {
        // Recorded as cash with paid equal to total, so the preview shows no change. Lines are
        // reversed to scan order as in Checkout.
        var discount = DiscountTotal;
        return new SaleRecord
        {
            CreatedAt = Db.Now(),
            PaymentType = PaymentTypes.Cash,
            PaidKurus = ItemsTotal - discount,
            TotalKurus = ItemsTotal - discount,
            DiscountKurus = discount,
            Items = Cart.Reverse().Select(l => l.ToSaleLine()).ToList(),
        };
    }

    private void OnReprintClick(object sender, RoutedEventArgs e)
    {
        var sale = SaleRepository.Last();
        if (sale == null) { Status("Henüz satış yok."); return; }
        try
        {
            // openDrawer is false, so a reprint does not open the cash drawer.
            ReceiptPrinter.Print(sale, openDrawer: false);
            Status($"Fiş #{sale.Id} yeniden yazdırıldı.");
        }
        catch (System.Exception ex)
        {
            Sounds.Error();
            Status("Fiş yazdırılamadı: " + ex.Message);
        }
        FocusScan();
    }

    private void OnClearClick(object sender, RoutedEventArgs e) => ClearCart();

    /// <summary>F12 kısayolu için dışarıdan çağrılır. Sepet zaten boşsa sormadan geçilir.</summary>
    public void ClearCartFromShortcut() => ClearCart();

    private void ClearCart()
    {
        // Confirmation is asked only when there is something to clear; an empty cart just
        // refocuses. Clear also drops this cart's discount through OnCartChanged.
        if (Cart.Count > 0 &&
            System.Windows.MessageBox.Show(Window.GetWindow(this), "Sepet temizlensin mi?", "Talrivo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            == System.Windows.MessageBoxResult.Yes)
        {
            Cart.Clear();
            Status("Sepet temizlendi.");
        }
        FocusScan();
    }

    private void OnPrintToggle(object sender, RoutedEventArgs e)
    {
        // Pencereyi kuran çağrı bu olay kapıdayken de geliyor; o anda kaydetmek yerine
        // kullanıcı dokunduğunda kaydedelim.
        if (!IsLoaded) return;
        // Saved only once the view is loaded, so the stored value changes only through the toggle
        // after loading.
        AppSettings.Current.ReceiptAutoPrint = PrintToggle.IsChecked == true;
        AppSettings.Current.Save();
        FocusScan();
    }

    private void OnViewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, which is
        // how Alt+1..3 are recognised. The modifiers must be exactly Alt.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            // Eski sıra: Enter=satış · Esc=sil · +/−=adet · Del/Home/End/Page=sepet ·
            //            F2..F12=işlemler · Alt+1..3=tezgâh. Yön tuşlarına dokunulmadı.
            case Key.D1 when Keyboard.Modifiers == ModifierKeys.Alt: SwitchCart(0); break;
            case Key.D2 when Keyboard.Modifiers == ModifierKeys.Alt: SwitchCart(1); break;
            case Key.D3 when Keyboard.Modifiers == ModifierKeys.Alt: SwitchCart(2); break;

            case Key.F2: AddManual(); break;
            case Key.F3: SearchProduct(); break;
            case Key.F4: PriceCheck(); break;
            case Key.F5: Checkout(PaymentTypes.Split); break;
            case Key.F6: EditDiscount(); break;
            case Key.F7: StartReturn(); break;
            case Key.F8: Checkout(PaymentTypes.Cash); break;
            case Key.F9: Checkout(PaymentTypes.Card); break;
            case Key.F10: Checkout(PaymentTypes.Credit); break;
            case Key.F11: OpenCash(); break;
            case Key.F12: ClearCart(); break;

            // Escape drops typed input and an armed multiplier but leaves the cart unchanged.
            case Key.Escape:
                ScanBox.Clear();
                ClearMultiplier();
                FocusScan();
                break;

            // Numpad + and − act only when a row is selected. Otherwise they fall to default and
            // pass through unhandled.
            case Key.Add when CartGrid.SelectedItem is CartLine plus: ChangeQty(plus, +1); break;
            case Key.Subtract when CartGrid.SelectedItem is CartLine minus: ChangeQty(minus, -1); break;

            // Unlisted keys, Enter included, stay unhandled so that controls such as the scan box
            // still receive them.
            default:
                return;
        }
        // Only matched shortcuts reach this line, so only they are swallowed.
        e.Handled = true;
    }

    private void OnViewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Text typed while focus is outside a text box, on the grid or a button for example, is
        // redirected into the scan box so scanner characters are not lost. Text boxes keep their
        // own input.
        if (Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
        {
            ScanBox.Focus();
            ScanBox.AppendText(e.Text);
            // The caret moves to the end so later characters append in order. Marking the event
            // handled keeps the character from also reaching the focused element.
            ScanBox.CaretIndex = ScanBox.Text.Length;
            e.Handled = true;
        }
    }
}
