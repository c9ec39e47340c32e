/*
 * Hosts a nine-page navigation list and swaps each page's view into PageHost, caching every view
 * after first use except settings, which is rebuilt on each visit. ApplyLicense keeps the
 * subscription card, lock banner and title in step with the license; it runs at startup, on every
 * LicenseManager.Changed (queued onto the dispatcher) and every 30 minutes. A second timer fires
 * first after 20 seconds and then every 300 to 329 seconds. Each tick runs the update check,
 * license heartbeat and backup upload in turn, and _checkingIn keeps runs from overlapping. Update
 * offers arrive through UpdateService.Found and drive a banner with snooze and install paths. The
 * settings page is built in code from the Card, Heading, Line and Field helpers, and its controls
 * write straight into AppSettings.Current and call Save.
 */
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.License;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Talrivo.Desktop;

public partial class ShellWindow : Window
{
    /// <summary>
    /// The "path:" prefix makes NavItem strip those five characters and parse the rest as vector
    /// geometry instead of loading a PNG from the icon assets.
    /// </summary>
    const string LedgerIcon = "path:F0 M5,2 H17 A3,3 0 0 1 20,5 V19 A3,3 0 0 1 17,22 H5 Z M8,6.5 H16.5 V8.5 H8 Z M8,11 H16.5 V13 H8 Z M8,15.5 H13 V17.5 H8 Z";
    /// <summary>
    /// Widths of the navigation column in device-independent units; ApplyNav switches between them.
    /// </summary>
    const double NavWide = 204, NavNarrow = 72;
    /// <summary>
    /// Base spacing of the background check-in; the tick adds 0 to 29 random seconds on top.
    /// </summary>
    const int CheckInSeconds = 300;
    /// <summary>
    /// Only the check-in tick reads this, and that tick runs on the dispatcher thread.
    /// </summary>
    static readonly Random Jitter = new();
    /// <summary>
    /// _checkingIn is held while a check-in is still awaiting, so a later tick returns at once.
    /// _updating is held during a download or install, so ShowUpdate does not redraw the banner
    /// over it.
    /// </summary>
    bool _checkingIn, _updating;
    /// <summary>
    /// Views keyed by NavItem.Key, created on first visit and then reused; the settings page is
    /// never stored here.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _pages = new();
    /// <summary>
    /// Array order is the list order, so index 0 (sale) is the page shown at startup. Every Key
    /// must also appear in the switch in OnNavChanged, because any key without its own arm gets a
    /// PrintersView. Shortcut holds the digit that OnShortcut pairs with Ctrl.
    /// </summary>
    readonly NavItem[] _items =
    {
        new("sale", "Satış", "Barkod, hızlı ürün, nakit / kart / veresiye, iade, kasa  ·  Ctrl+1", "nav_sale", Key.D1),
        new("products", "Ürünler", "Katalog, fiyat, stok, hızlı menü ve ek barkodlar  ·  Ctrl+2", "nav_products", Key.D2),
        new("customers", "Veresiye", "Müşteri borçları, tahsilat ve ekstre  ·  Ctrl+3", LedgerIcon, Key.D3),
        new("labels", "Etiketler", "Fiyat etiketi, sticker ve A4 toplu baskı  ·  Ctrl+4", "nav_labels", Key.D4),
        new("designer", "Tasarımcı", "Sürükle-bırak etiket şablonları  ·  Ctrl+5", "nav_designer", Key.D5),
        new("reports", "Raporlar", "Ciro, ödeme dağılımı ve satış dökümü  ·  Ctrl+6", "nav_reports", Key.D6),
        new("phone", "Telefon", "WiFi ve Bluetooth ile mobil kasa bağlantısı  ·  Ctrl+7", "nav_phone", Key.D7),
        new("printers", "Yazıcılar", "Fiş ve etiket yazıcısı ayarları  ·  Ctrl+8", "nav_printer", Key.D8),
        new("settings", "Ayarlar", "Lisans, market bilgisi, yedekleme  ·  Ctrl+9", "nav_settings", Key.D9),
    };
    /// <summary>
    /// Full subscription text for the collapsed card's tooltip. ShowSubscription fills it and
    /// ApplyNav reads it, so it is still empty at the first ApplyNav in the constructor.
    /// </summary>
    string _subscriptionTip = "";

    public ShellWindow()
    {
        // Must come first, because every named element used below exists only after the XAML is
        // loaded.
        InitializeComponent();
        Nav.ItemsSource = _items;
        // Runs before ApplyLicense, so the tooltip set here is empty; ShowSubscription sets the
        // real tooltip itself when the bar is collapsed.
        ApplyNav(AppSettings.Current.NavCollapsed);
        ApplyLicense();
        // BeginInvoke queues ApplyLicense on this window's dispatcher, so the UI is updated on its
        // own thread whatever thread raises Changed.
        LicenseManager.Changed += () => Dispatcher.BeginInvoke(ApplyLicense);
        // The days-left count is measured against DateTime.Today, so this periodic refresh moves
        // it forward even when no license event arrives.
        var statusTick = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        statusTick.Tick += (_, _) => ApplyLicense();
        statusTick.Start();
        // Marshalled the same way as Changed; ShowUpdate touches banner elements.
        UpdateService.Found += info => Dispatcher.BeginInvoke(() => ShowUpdate(info));

        // Canlı uzantı: panele yetişebilmesi için heartbeat + talep denetimi + güncelleme + yedek.
        // Jitter: cihazlar aynı dakikada denetim atmasın.
        var checkIn = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The first tick comes 20 seconds after startup, giving the app a short settle time before
        // the first network round.
        checkIn.Tick += async (_, _) =>
        {
            // Re-randomised on every tick, so the spacing after the first tick is anywhere from
            // 300 to 329 seconds.
            checkIn.Interval = TimeSpan.FromSeconds(CheckInSeconds + Jitter.Next(0, 30));
            // DispatcherTimer keeps ticking while the awaits below are pending; without this flag
            // a slow network could stack several runs on top of each other.
            if (_checkingIn) return;
            _checkingIn = true;
            try
            {
                // The three steps run in order, so an exception in one skips the rest for this
                // tick; the catch below swallows it and the next tick tries again.
                await UpdateService.CheckAsync();
                await LicenseManager.HeartbeatAsync();
                await BackupService.MaybeUploadAsync();
            }
            catch (Exception) { /* sessiz: uygulama yavaşlamasın */ }
            finally { _checkingIn = false; }
        };
        checkIn.Start();

        // PreviewKeyDown tunnels from the window down, so the shortcuts are seen before a focused
        // text box or grid can handle the key.
        PreviewKeyDown += OnShortcut;
        // Only the maximized flag and the rest of AppSettings are saved here; the window's size
        // and position are not stored.
        Closing += (_, _) =>
        {
            AppSettings.Current.ShellMaximized = WindowState == WindowState.Maximized;
            AppSettings.Current.Save();
        };
        // Setting the index raises SelectionChanged, so OnNavChanged loads the sale view; it is
        // placed last so every handler and timer is already wired.
        Nav.SelectedIndex = 0;
    }

    /// <summary>
    /// Flips the stored flag, saves it and reapplies it, so the collapsed state survives a restart.
    /// </summary>
    void OnNavToggle(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.NavCollapsed = !AppSettings.Current.NavCollapsed;
        AppSettings.Current.Save();
        ApplyNav(AppSettings.Current.NavCollapsed);
    }

    /// <summary>
    /// Sizes, margins and visibility for the two navigation layouts. Collapsed hides the brand,
    /// market name and full subscription text and shows the short form instead.
    /// </summary>
    void ApplyNav(bool collapsed)
    {
        Visibility show = collapsed ? Visibility.Collapsed : Visibility.Visible;
        NavColumn.Width = new GridLength(collapsed ? NavNarrow : NavWide);
        Nav.Tag = collapsed ? "collapsed" : null;
        NavHeader.Margin = collapsed ? new Thickness(8, 16, 8, 12) : new Thickness(18, 16, 18, 12);
        BrandText.Visibility = show;
        BrandMark.Visibility = show;
        MarketNameText.Visibility = show;
        SubscriptionFull.Visibility = show;
        SubscriptionShort.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionCard.Margin = collapsed ? new Thickness(10, 6, 10, 16) : new Thickness(12, 6, 12, 16);
        SubscriptionCard.Padding = collapsed ? new Thickness(2, 9, 2, 9) : new Thickness(13, 11, 13, 11);
        // The tooltip is only needed when the full subscription text is hidden; expanded mode
        // clears it.
        SubscriptionCard.ToolTip = collapsed ? _subscriptionTip : null;
        NavToggle.HorizontalAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        NavToggle.ToolTip = collapsed ? "Menüyü genişlet" : "Menüyü daralt";
        // A horizontal mirror makes the same toggle icon point the other way when collapsed.
        NavToggleIcon.RenderTransform = collapsed ? new ScaleTransform(-1, 1) : Transform.Identity;
    }

    /// <summary>
    /// F12 and Ctrl+Delete are reserved for clearing the cart. Ctrl plus a digit from 1 to 9
    /// selects the page whose Shortcut matches.
    /// </summary>
    void OnShortcut(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F12 || (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control))
        {
            // Only acts while the sale view is on screen; elsewhere these keys pass on unhandled,
            // and the return keeps them out of the page lookup.
            if (PageHost.Content is Views.SalesView sales) { sales.ClearCartFromShortcut(); e.Handled = true; }
            return;
        }
        // The key is matched first and the modifiers second, so plain digits typed into fields are
        // never taken. Ctrl+Shift+3 also fails, because Modifiers must equal Control exactly,
        // while Ctrl+3 selects customers.
        var page = Array.Find(_items, i => i.Shortcut == e.Key);
        if (page == null || Keyboard.Modifiers != ModifierKeys.Control) return;
        // Assigning SelectedItem raises SelectionChanged, so navigation goes through OnNavChanged
        // just like a mouse click.
        Nav.SelectedItem = page;
        e.Handled = true;
    }

    /// <summary>
    /// Each value prefers the market profile from LicenseManager.Current and falls back to the
    /// stored payload, so the shell still shows a name and plan with only the payload present.
    /// </summary>
    void ApplyLicense()
    {
        MarketProfile? market = LicenseManager.Current?.Market;
        LicensePayload? payload = LicenseManager.Payload;
        MarketNameText.Text = market?.Name ?? payload?.MarketName ?? "";
        long? subEnd = market?.SubscriptionEndsAt ?? payload?.SubscriptionEnd;
        bool locked = !LicenseManager.CanOperate;
        // A missing, zero or negative end date is passed on as null, which ShowSubscription shows
        // as "active" with no day count. For example, a SubscriptionEnd of 0 gives "Abonelik
        // aktif".
        ShowSubscription(PlanName(market?.Plan ?? payload?.Plan), subEnd is > 0 ? subEnd : null, locked);
        Theme.Apply();
        LockBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // An empty market name leaves just the product name; otherwise it is joined with a dash,
        // for example "Talrivo — <market name>".
        Title = string.IsNullOrEmpty(MarketNameText.Text) ? "Talrivo" : "Talrivo — " + MarketNameText.Text;
    }

    void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as ShowPage gives for an unknown key, leaves the current page and
        // titles as they are.
        if (Nav.SelectedItem is not NavItem item) return;
        PageTitle.Text = item.Title;
        PageSubtitle.Text = item.Subtitle;
        if (item.Key == "settings")
        {
            // Sistem sekmesi okuyucu/tartı/hub ayarlarıyla uzadı; sığmayan taraf aşağıdan kaydırılır,
            // içerik ekrana sığacak biçimde küçülmez.
            PageHost.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = BuildSettingsPage() };
            return;
        }
        // Cached views keep their state, such as open carts in the sale view, when the user moves
        // between pages.
        if (!_pages.TryGetValue(item.Key, out var page))
        {
            // The default arm covers "printers"; it would also catch any new key that lacks its
            // own arm.
            page = item.Key switch
            {
                "sale" => new Views.SalesView(),
                "products" => new Views.ProductsView(),
                "customers" => new Views.CustomersView(),
                "labels" => new Views.LabelsView(),
                "designer" => new Views.DesignerView(),
                "reports" => new Views.ReportsView(),
                "phone" => new Views.PhoneView(),
                _ => new Views.PrintersView()
            };
            // Stored before display, so the next visit reuses this same instance.
            _pages[item.Key] = page;
        }
        PageHost.Content = page;
        // The Input priority is lower than Loaded and Render, so Focus runs only after the content
        // swap has been processed.
        Dispatcher.BeginInvoke(() => page.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// An unknown key makes Array.Find return null, which clears the selection; OnNavChanged then
    /// keeps the current page.
    /// </summary>
    public void ShowPage(string key) => Nav.SelectedItem = Array.Find(_items, i => i.Key == key);

    /// <summary>
    /// Builds the settings page top to bottom: license card, theme, shop details, scanner and hub,
    /// backup, and sounds. Controls read AppSettings when built, and their handlers write back and
    /// Save on user action.
    /// </summary>
    UIElement BuildSettingsPage()
    {
        var stack = new StackPanel();
        var card = Card();
        var inner = (StackPanel)card.Child;
        inner.Children.Add(Heading("Lisans"));
        var p = LicenseManager.Payload;
        // The market name uses the same fallback as ApplyLicense, but plan and dates here come
        // only from the payload.
        inner.Children.Add(Line("Market", LicenseManager.Current?.Market?.Name ?? p?.MarketName ?? "—"));
        inner.Children.Add(Line("Plan", PlanName(p?.Plan)));
        // A zero or negative end date shows a dash rather than a 1970 date.
        inner.Children.Add(Line("Abonelik bitişi", p != null && p.SubscriptionEnd > 0 ? FormatDate(p.SubscriptionEnd) : "—"));
        inner.Children.Add(Line("Çevrimdışı geçerlilik", p == null ? "—" : FormatDate(p.ExpiresAt)));
        inner.Children.Add(Line("Cihaz kimliği", DeviceFingerprint.Value));
        inner.Children.Add(Line("Sürüm", TalrivoApi.AppVersion));
        var status = new TextBlock { Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var refresh = new Button { Content = "Lisansı şimdi doğrula", Style = (Style)FindResource("PrimaryButton"),
            Margin = new Thickness(0, 0, 10, 0) };
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false; status.Text = "Merkeze bağlanılıyor…";
            // Maps the heartbeat result to text. Any status other than Valid, Expired or Revoked
            // gets the offline-grace message.
            LicenseStatus r = await LicenseManager.HeartbeatAsync();
            refresh.IsEnabled = true;
            status.Text = r switch
            {
                LicenseStatus.Valid => "Lisans doğrulandı.",
                LicenseStatus.Expired => "Abonelik süresi dolmuş.",
                LicenseStatus.Revoked => "Bu cihazın erişimi kaldırılmış.",
                _ => "Doğrulanamadı; çevrimdışı süre içinde çalışmaya devam edebilirsin.",
            };
        };
        var deactivate = new Button { Content = "Bu bilgisayardan kaldır", Style = (Style)FindResource("GhostButton") };
        deactivate.Click += (_, _) =>
        {
            // Any answer other than Yes, including closing the box, leaves the license in place.
            if (MessageBox.Show(this, "Lisans bu bilgisayardan silinsin mi? Tekrar kullanmak için erişim kodu gerekir.",
                    "Talrivo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The stored license is cleared before the app exits, so the next start needs an
            // access code again.
            LicenseStore.Clear();
            Application.Current.Shutdown();
        };
        var checkUpdate = new Button { Content = "Güncellemeleri denetle", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 10, 0) };
        checkUpdate.Click += async (_, _) =>
        {
            checkUpdate.IsEnabled = false;
            status.Text = "Güncelleme denetleniyor…";
            // UpdateSnoozedUntil is unix seconds, so 0 is always in the past and ShowUpdate's
            // snooze test fails for whatever this check finds.
            AppSettings.Current.UpdateSnoozedUntil = 0;  // el ile isteyince erteleme geçersiz
            AppSettings.Current.Save();
            // A null result is reported as up to date, with the running version in the message.
            UpdateInfo? info = await UpdateService.CheckAsync();
            checkUpdate.IsEnabled = true;
            status.Text = info == null ? $"Talrivo güncel (sürüm {TalrivoApi.AppVersion})."
                : $"Talrivo {info.Version} hazır; üstteki banttan güncelleyebilirsiniz.";
        };
        actions.Children.Add(refresh);
        actions.Children.Add(checkUpdate);
        actions.Children.Add(deactivate);
        inner.Children.Add(actions);
        inner.Children.Add(status);
        stack.Children.Add(card);
        stack.Children.Add(BuildThemeCard());
        stack.Children.Add(BuildShopCard());
        stack.Children.Add(BuildScaleHubCard());
        stack.Children.Add(BuildBackupCard());

        // Sound settings: one toggle plus one button per sound so each can be heard.
        var sounds = Card();
        sounds.Margin = new Thickness(0, 16, 0, 0);
        var s = (StackPanel)sounds.Child;
        s.Children.Add(Heading("Sesler"));
        var enabled = new CheckBox { Content = "Sesleri çal", IsChecked = AppSettings.Current.SoundsEnabled, Margin = new Thickness(0, 8, 0, 0) };
        // Click fires only on user toggles, unlike Checked, so building the page never causes a
        // save.
        enabled.Click += (_, _) => { AppSettings.Current.SoundsEnabled = enabled.IsChecked == true; AppSettings.Current.Save(); };
        s.Children.Add(enabled);
        var testRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        (string, Action)[] tests =
        {
            ("Barkod okundu", Sounds.ScanOk), ("Yeni ürün", Sounds.ScanNew), ("Hata", Sounds.Error),
            ("Satış tamam", Sounds.SaleDone), ("Baskı talebi", Sounds.PrintRequest), ("Telefon bağlandı", Sounds.Connected),
        };
        // foreach makes a new play variable each time round, so each button's lambda keeps its own
        // sound.
        foreach (var (label, play) in tests)
        {
            var btn = new Button { Content = label, Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 6, 10, 0), Height = 38 };
            btn.Click += (_, _) => play();
            testRow.Children.Add(btn);
        }
        s.Children.Add(testRow);
        stack.Children.Add(sounds);
        return stack;
    }

    /// <summary>
    /// Shop details for receipts. The five fields start from AppSettings, and Save trims them and
    /// writes them back together.
    /// </summary>
    Border BuildShopCard()
    {
        var card = Card();
        card.Margin = new Thickness(0, 16, 0, 0);
        var inner = (StackPanel)card.Child;
        inner.Children.Add(Heading("Market bilgisi (fiş)"));
        inner.Children.Add(new TextBlock
        {
            Text = "Merkez profili boşsa fişte bu bilgiler basılır. Dolu olan alanlar merkezdeki değeri ezer.",
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush"),
            Margin = new Thickness(0, 4, 0, 8),
        });
        // The shop fields, the Save click and the status line all use this one AppSettings.Current
        // instance.
        var s = AppSettings.Current;
        var (spName, tbName) = Field("Görünen ad", s.ShopName);
        var (spAddress, tbAddress) = Field("Adres", s.ShopAddress);
        var (spPhone, tbPhone) = Field("Telefon", s.ShopPhone);
        var (spOffice, tbOffice) = Field("Vergi dairesi", s.ShopTaxOffice);
        var (spTaxNo, tbTaxNo) = Field("Vergi no", s.ShopTaxNo);
        inner.Children.Add(spName); inner.Children.Add(spAddress); inner.Children.Add(spPhone);
        inner.Children.Add(spOffice); inner.Children.Add(spTaxNo);
        var save = new Button { Content = "Market bilgisini kaydet", Style = (Style)FindResource("PrimaryButton"),
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        save.Click += (_, _) =>
        {
            // Trimmed values are stored even when empty, which clears a field that was filled
            // before.
            s.ShopName = tbName.Text.Trim();
            s.ShopAddress = tbAddress.Text.Trim();
            s.ShopPhone = tbPhone.Text.Trim();
            s.ShopTaxOffice = tbOffice.Text.Trim();
            s.ShopTaxNo = tbTaxNo.Text.Trim();
            s.Save();
            status.Text = "Kaydedildi. Yeni fişlerde kullanılır.";
        };
        inner.Children.Add(save);
        inner.Children.Add(status);
        return card;
    }

    /// <summary>
    /// Scanner repeat filter, weight-barcode decoding and phone hub options. Save validates the
    /// port before writing anything.
    /// </summary>
    Border BuildScaleHubCard()
    {
        var card = Card();
        card.Margin = new Thickness(0, 16, 0, 0);
        var inner = (StackPanel)card.Child;
        inner.Children.Add(Heading("Barkod okuyucu, tartı ve telefon hub"));
        var s = AppSettings.Current;
        var repeat = new ComboBox { Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 320 };
        // Each item's Tag holds the repeat window in milliseconds as a boxed int, which both the
        // selection below and Save read back.
        foreach ((int v, string l) in new[] { (0, "Kapalı — her okuma eklenir"), (800, "0,8 saniye içindeki tekrarı sayma"), (1500, "1,5 saniye içindeki tekrarı sayma (önerilen)"), (3000, "3 saniye içindeki tekrarı sayma") })
            repeat.Items.Add(new ComboBoxItem { Content = l, Tag = v });
        // Picks the option nearest the stored value, so values not in the list still show
        // something. For example, 1000 ms gives 800 (distance 200 against 500). On a tie, such as
        // 1150, OrderBy is stable and the earlier option wins.
        repeat.SelectedItem = repeat.Items.OfType<ComboBoxItem>()
            .OrderBy(i => Math.Abs((int)i.Tag - s.ScanRepeatMs)).First();
        inner.Children.Add(new TextBlock { Text = "Aynı barkod art arda okunursa", Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 8, 0, 0) });
        inner.Children.Add(repeat);
        inner.Children.Add(new TextBlock { Text = "Ürün okuyucunun önünde durdukça tekrar sayılmaz. Aynı üründen bir tane daha eklemek için + tuşuna basın ya da 2* yazıp okutun.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 4, 0, 0) });
        var weight = new CheckBox { Content = "Tartı / fiyat gömülü barkodları çöz (27, 28, 29…)",
            IsChecked = s.WeightBarcodes, Margin = new Thickness(0, 12, 0, 0) };
        // Field returns the labelled panel for layout and the TextBox it holds for reading on
        // Save.
        var (prefixPanel, prefixes) = Field("Önekler (virgülle)", s.WeightPrefixes);
        var (portPanel, port) = Field("WiFi hub portu", s.HubPort.ToString());
        var bluetooth = new CheckBox { Content = "Bluetooth SPP dinle", IsChecked = s.HubBluetooth, Margin = new Thickness(0, 10, 0, 0) };
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        var save = new Button { Content = "Kaydet", Style = (Style)FindResource("PrimaryButton"),
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        save.Click += (_, _) =>
        {
            // The port must parse as an int in 1 to 65535; "70000" or "abc" stops the save with
            // nothing written.
            if (!int.TryParse(port.Text.Trim(), out var p) || p is < 1 or > 65535)
            { status.Text = "Port 1–65535 arasında olmalı."; return; }
            // Falls back to 1500 ms if no option is selected.
            s.ScanRepeatMs = (repeat.SelectedItem as ComboBoxItem)?.Tag is int ms ? ms : 1500;
            s.WeightBarcodes = weight.IsChecked == true;
            s.WeightPrefixes = prefixes.Text.Trim();
            s.HubPort = p;
            s.HubBluetooth = bluetooth.IsChecked == true;
            s.Save();
            // The message asks for a restart after a port change.
            status.Text = "Kaydedildi. Hub portu değiştiyse Talrivo'i yeniden başlatın.";
        };
        inner.Children.Add(weight);
        inner.Children.Add(prefixPanel);
        inner.Children.Add(portPanel);
        inner.Children.Add(bluetooth);
        inner.Children.Add(save);
        inner.Children.Add(status);
        return card;
    }

    /// <summary>
    /// Fills and shows the update banner unless an install is already running or this build is
    /// snoozed.
    /// </summary>
    void ShowUpdate(UpdateInfo info)
    {
        // While a download or install is running, new offers leave the banner alone.
        if (_updating) return;
        var s = AppSettings.Current;
        // A snooze covers only the build it was recorded for and never a mandatory update, so a
        // newer build shows at once.
        if (!info.Mandatory && info.Build == s.UpdateSnoozedBuild && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < s.UpdateSnoozedUntil)
            return;   // "Sonra" denenmiş: sessizce geç, her 5 dk bas
        UpdateTitle.Text = $"Yeni sürüm hazır: Talrivo {info.Version}" + (info.Mandatory ? " · zorunlu güncelleme" : "");
        // Blank notes are replaced by a default message, and other notes are trimmed.
        UpdateNotes.Text = string.IsNullOrWhiteSpace(info.Notes) ? "Güncelleme bir dakikadan kısa sürer; Talrivo kapanıp kendiliğinden yeniden açılır." : info.Notes.Trim();
        // A mandatory update hides "later", so the banner can only be dismissed by installing.
        UpdateLaterButton.Visibility = info.Mandatory ? Visibility.Collapsed : Visibility.Visible;
        // Resets the button from an earlier failed attempt, which leaves it reading "Tekrar dene".
        UpdateNowButton.Content = "Şimdi güncelle";
        UpdateNowButton.IsEnabled = true;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides the banner and snoozes the pending build until 08:00 local time tomorrow. For example,
    /// clicking at 15:00 suppresses it until 08:00 the next morning.
    /// </summary>
    void OnUpdateLater(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
        var info = UpdateService.Pending;
        // With no pending update the banner is still hidden, but no snooze is recorded.
        if (info == null) return;
        var s = AppSettings.Current;
        s.UpdateSnoozedBuild = info.Build;
        s.UpdateSnoozedUntil = new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(8)).ToUnixTimeSeconds();
        s.Save();
    }

    /// <summary>
    /// Downloads the pending update while showing progress on the button, starts the installer and
    /// exits the app. On failure it restores both buttons for a retry.
    /// </summary>
    async void OnUpdateNow(object sender, RoutedEventArgs e)
    {
        var info = UpdateService.Pending;
        if (info == null) return;
        // The open-cart warning applies only if the sale view has been created this session; a
        // decline aborts before any state changes.
        if (_pages.TryGetValue("sale", out var page) && page is Views.SalesView sales && sales.HasOpenCarts
            && MessageBox.Show(this, "Sepette ürün var. Güncelleme sırasında Talrivo kapanır ve açık sepetler silinir. Devam edilsin mi?",
                "Talrivo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Set before the first await, so offers that arrive during the download are ignored by
        // ShowUpdate.
        _updating = true;
        UpdateNowButton.IsEnabled = false;
        UpdateLaterButton.IsEnabled = false;
        try
        {
            // Progress<T> made on the UI thread posts its callbacks back to that thread. The value
            // is a fraction truncated to a whole percent, so 0.427 shows "%42".
            var progress = new Progress<double>(v => UpdateNowButton.Content = $"İndiriliyor %{(int)(v * 100)}");
            var path = await UpdateService.DownloadAsync(info, progress);
            UpdateNowButton.Content = "Kuruluyor…";
            // The app shuts down only after StartInstaller returns; if it throws, the catch below
            // runs instead.
            UpdateService.StartInstaller(path);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // A Win32Exception is reported as a refused Windows permission prompt; any other
            // exception shows its own message.
            UpdateNotes.Text = ex is System.ComponentModel.Win32Exception
                ? "Kurulum için Windows izni verilmedi. Tekrar deneyin ve izin isteğine Evet deyin."
                : "Güncelleme indirilemedi: " + ex.Message;
            UpdateNowButton.Content = "Tekrar dene";
            UpdateNowButton.IsEnabled = true;
            UpdateLaterButton.IsEnabled = true;
            // Clearing the flag lets later update offers show the banner again.
            _updating = false;
        }
    }

    /// <summary>
    /// Theme picker: preset swatches, a custom hex box and a reset button, all sharing the local
    /// Apply.
    /// </summary>
    Border BuildThemeCard()
    {
        var card = Card();
        card.Margin = new Thickness(0, 16, 0, 0);
        var inner = (StackPanel)card.Child;
        inner.Children.Add(Heading("Sistem rengi"));
        inner.Children.Add(new TextBlock
        {
            Text = "Seçtiğiniz renk bu bilgisayarda ve bağlı telefonlarda kullanılır.",
            Foreground = (Brush)FindResource("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10),
        });

        // Dar pencerede renkler alt satıra iner.
        var row = new WrapPanel();
        // Shared by the swatches, the custom box and the reset button to report the last action.
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        // Starts with the colour in effect, so the box always shows what is applied.
        var custom = new TextBox { Width = 110, Text = Theme.EffectiveHex, VerticalContentAlignment = VerticalAlignment.Center };
        // Gives the swatch whose Tag equals Theme.EffectiveHex an ink border and clears the rest.
        // The comparison is exact, so a preset string must match EffectiveHex's format to be
        // highlighted.
        void Refresh()
        {
            foreach (var b in row.Children.OfType<Button>())
                b.BorderBrush = (string)b.Tag == Theme.EffectiveHex ? (Brush)FindResource("InkBrush") : Brushes.Transparent;
        }
        // Applies the colour on this machine first by saving, applying, broadcasting to phones and
        // refreshing, so the screen changes at once. It then tries to store the colour on the
        // server.
        async void Apply(string hex, string message)
        {
            AppSettings.Current.ThemeHex = hex;
            AppSettings.Current.Save();
            Theme.Apply();
            Hub.HubServer.BroadcastMarketInfo();   // bağlı telefon da bu rengi alsın
            custom.Text = Theme.EffectiveHex;
            Refresh();
            status.Text = message;
            // If the server update or the license profile update fails, the local ThemeHex
            // override stays and keeps the colour in force.
            if (!await TalrivoApi.UpdateThemeAsync(hex)) return;
            if (!LicenseManager.SetThemeHex(hex)) return;
            // Bu arada başka bir renk seçilmemişse merkezin yeni profiliyle örtüşen yerel değişiklik artık gereksiz.
            if (AppSettings.Current.ThemeHex == hex) { AppSettings.Current.ThemeHex = ""; AppSettings.Current.Save(); }
        }

        // Each preset is a hex and display-name pair; the name appears as the tooltip and in the
        // confirmation text.
        foreach ((string hex, string name) in Theme.Presets)
        {
            // Tag carries the hex so Refresh can find the selected swatch.
            var swatch = new Button
            {
                Tag = hex,
                Width = 46, Height = 46, Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                ToolTip = name,
                Background = new SolidColorBrush(Theme.ToColor(hex)),
                BorderThickness = new Thickness(3),
                Template = SwatchTemplate(),
            };
            // The foreach variables are fresh each time round, so each swatch applies its own
            // colour.
            swatch.Click += (_, _) => Apply(hex, name + " seçildi. Bağlı telefonlar da bu rengi kullanır.");
            row.Children.Add(swatch);
        }
        inner.Children.Add(row);

        var customs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        customs.Children.Add(new TextBlock { Text = "Özel renk (#RRGGBB)", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), Foreground = (Brush)FindResource("MutedBrush") });
        customs.Children.Add(custom);
        var apply = new Button { Content = "Uygula", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(8, 0, 0, 0), Height = 34 };
        apply.Click += (_, _) =>
        {
            // Any text Theme.Normalize rejects gives null, which plays the error sound and leaves
            // the theme unchanged.
            var hex = Theme.Normalize(custom.Text);
            if (hex is null) { Sounds.Error(); status.Text = "Renk #1E6FD9 gibi 6 haneli olmalı."; return; }
            // An empty message clears any earlier status after a custom colour is applied.
            Apply(hex, "");
        };
        customs.Children.Add(apply);
        var def = new Button { Content = "Varsayılana dön", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(8, 0, 0, 0), Height = 34 };
        def.Click += (_, _) => Apply(Theme.DefaultHex, "Talrivo yeşili kullanılıyor.");
        customs.Children.Add(def);
        inner.Children.Add(customs);
        inner.Children.Add(status);
        // Run once after the swatches are added, so the current colour is ringed on first display.
        Refresh();
        return card;
    }

    /// <summary>
    /// Replaces the standard button chrome with a 12-radius Border bound to the button's own
    /// Background, BorderBrush and BorderThickness. That lets Refresh's BorderBrush change show as
    /// a selection ring; each call builds a new template.
    /// </summary>
    static ControlTemplate SwatchTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>
    /// Stacks a muted label over a TextBox holding value and returns both, so callers can place the
    /// panel and read the box later.
    /// </summary>
    static (StackPanel, TextBox) Field(string label, string value)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(0, 4, 0, 0) };
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new TextBlock { Text = label, Foreground = Hex("#6B7A6F") },
                box,
            }
        };
        return (panel, box);
    }

    /// <summary>
    /// Encrypted backup to the cloud or a file, and restore from either. Every action first passes
    /// the typed password through Guard.
    /// </summary>
    Border BuildBackupCard()
    {
        var card = Card();
        card.Margin = new Thickness(0, 16, 0, 0);
        var inner = (StackPanel)card.Child;
        inner.Children.Add(Heading("Yedekleme"));
        inner.Children.Add(new TextBlock
        {
            Text = "Ürünler, satışlar, etiket şablonları ve ayarlar şifrelenerek yedeklenir. Şifreyi " +
                   "yalnız sen bilirsin; talrivo.com yedeğin içeriğini göremez. Şifreyi unutursan yedek açılamaz.",
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 6, 0, 10),
        });
        // Metin kutusu yerine şifre kutusu: yan taraftaki biri omuz üstünden bakarsa okunmasın.
        var password = new PasswordBox { Height = 36, Width = 260, HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };
        inner.Children.Add(new TextBlock { Text = "Yedek şifresi (en az 6 karakter)", Foreground = (Brush)FindResource("MutedBrush") });
        inner.Children.Add(password);
        var status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        // Shown as checked only when auto-backup is on and a stored secret exists, since
        // auto-backup cannot run without the secret.
        var auto = new CheckBox
        {
            Content = "Şifreyi bu bilgisayarda sakla ve her gün otomatik buluta yedekle",
            IsChecked = AppSettings.Current.BackupAuto && BackupSecrets.Exists,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Turning off clears the stored secret. Turning on stores the password only if at least
        // six characters are typed; otherwise the flag is saved alone and the message asks for one
        // manual cloud backup.
        auto.Click += (_, _) =>
        {
            var on = auto.IsChecked == true;
            AppSettings.Current.BackupAuto = on;
            AppSettings.Current.Save();
            if (!on) BackupSecrets.Clear();
            else if (password.Password.Length >= 6) BackupSecrets.Save(password.Password);
            status.Text = on
                ? (BackupSecrets.Exists ? "Otomatik yedek açık. Panelden yedek istendiğinde de bu şifre kullanılır." : "Şifreyi yazıp bir kez buluta yedekleyin; sonra otomatik devam eder.")
                : "Otomatik yedek kapalı.";
        };
        inner.Children.Add(auto);
        // Shown only after a cloud backup has been recorded, as a local date plus HH:mm.
        if (AppSettings.Current.LastCloudBackupAt > 0)
            inner.Children.Add(new TextBlock
            {
                Text = "Son bulut yedeği: " + FormatDate(AppSettings.Current.LastCloudBackupAt) + " "
                       + DateTimeOffset.FromUnixTimeSeconds(AppSettings.Current.LastCloudBackupAt).LocalDateTime.ToString("HH:mm"),
                Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 6, 0, 0),
            });
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var cloud = new Button { Content = "Buluta yedekle", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 10, 8) };
        cloud.Click += async (_, _) =>
        {
            var pw = Guard(password, status); if (pw == null) return;
            // Bu şifreyle bir kez buluta yazıldıktan sonra otomatik akış da aynı kayda devam eder.
            if (auto.IsChecked == true) { AppSettings.Current.BackupAuto = true; AppSettings.Current.Save(); BackupSecrets.Save(pw); }
            // Disabled for the upload so clicks cannot overlap, and re-enabled in finally on every
            // path.
            cloud.IsEnabled = false;
            status.Text = "Yedek hazırlanıyor ve yükleniyor…";
            try
            {
                var (ok, message) = await BackupService.UploadAsync(pw, "manual");
                status.Text = message;
                // The error sound plays only for a failure the service reports; an exception shows
                // its message without a sound.
                if (!ok) Sounds.Error();
            }
            catch (Exception ex) { status.Text = "Yedeklenemedi: " + ex.Message; }
            finally { cloud.IsEnabled = true; }
        };
        var toFile = new Button { Content = "Dosyaya yedekle", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 10, 8) };
        toFile.Click += (_, _) =>
        {
            var pw = Guard(password, status); if (pw == null) return;
            // The suggested name uses the local time as yyyyMMdd-HHmm with the .kbak extension.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Talrivo yedeği (*.kbak)|*.kbak",
                FileName = $"talrivo-{DateTime.Now:yyyyMMdd-HHmm}.kbak",
            };
            if (dlg.ShowDialog(this) != true) return;
            try { BackupService.SaveToFile(dlg.FileName, pw); status.Text = "Yedek kaydedildi: " + dlg.FileName; }
            catch (Exception ex) { status.Text = "Kaydedilemedi: " + ex.Message; }
        };
        var fromCloud = new Button { Content = "Buluttan geri yükle", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 10, 8) };
        fromCloud.Click += async (_, _) =>
        {
            var pw = Guard(password, status); if (pw == null) return;
            status.Text = "Yedekler alınıyor…";
            // An empty list ends here with a message before any dialog opens.
            var list = await TalrivoApi.ListBackupsAsync();
            if (list.Count == 0) { status.Text = "Bulutta yedek bulunamadı."; return; }
            // Each entry shows the creation time, size divided by 1024 as KB, and device name;
            // CreatedAt is in seconds and is multiplied by 1000 before it goes to Fmt.Local.
            var choice = Views.Dialogs.Choose(this, "Geri yüklenecek yedek",
                list.Select(b => $"{Fmt.Local(b.CreatedAt * 1000):dd.MM.yyyy HH:mm}  ·  {b.Size / 1024} KB  ·  {b.DeviceName}").ToList());
            // A negative index means the chooser was cancelled.
            if (choice < 0) return;
            var data = await TalrivoApi.DownloadBackupAsync(list[choice].Id);
            // A null result is reported as a failed download, and nothing is staged.
            if (data == null) { status.Text = "Yedek indirilemedi."; return; }
            // The password is first checked against the data when StageRestore runs inside
            // Restore.
            Restore(data, pw, status);
        };
        var fromFile = new Button { Content = "Dosyadan geri yükle", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 10, 8) };
        fromFile.Click += (_, _) =>
        {
            var pw = Guard(password, status); if (pw == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Talrivo yedeği (*.kbak)|*.kbak|Tüm dosyalar|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            // The whole file is read into memory before staging.
            Restore(System.IO.File.ReadAllBytes(dlg.FileName), pw, status);
        };
        actions.Children.Add(cloud); actions.Children.Add(toFile); actions.Children.Add(fromCloud); actions.Children.Add(fromFile);
        inner.Children.Add(actions);
        inner.Children.Add(status);
        return card;
    }

    /// <summary>
    /// Returns the typed password if it has at least six characters. Otherwise it plays the error
    /// sound, writes the hint into status and returns null, so callers stop.
    /// </summary>
    static string? Guard(PasswordBox password, TextBlock status)
    {
        if (password.Password.Length >= 6) return password.Password;
        Sounds.Error();
        status.Text = "Önce en az 6 karakterlik bir yedek şifresi yazın.";
        return null;
    }

    /// <summary>
    /// Stages the backup for the next launch. Any staging exception shows its message and stops;
    /// otherwise the user may restart now or let it apply on the next start.
    /// </summary>
    void Restore(byte[] data, string password, TextBlock status)
    {
        try { BackupService.StageRestore(data, password); }
        catch (Exception ex) { Sounds.Error(); status.Text = ex.Message; return; }
        if (MessageBox.Show(this, "Yedek hazır. Uygulanması için Talrivo yeniden başlatılmalı. Şimdi yeniden başlatılsın mı?\n\n" +
                "Mevcut veriler .before-restore uzantısıyla saklanır.", "Talrivo", MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes)
        {
            // Starts a new instance of the same executable and then shuts this one down, so the
            // staged restore is applied on startup.
            System.Diagnostics.Process.Start(Environment.ProcessPath!);
            Application.Current.Shutdown();
        }
        else status.Text = "Yedek, Talrivo bir sonraki açılışta uygulanacak.";
    }

    /// <summary>
    /// A new white, rounded card whose Child is always a StackPanel; callers cast Child to
    /// StackPanel to add content.
    /// </summary>
    static Border Card() => new()
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(16),
        BorderBrush = Hex("#DCE9DF"),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(26, 22, 26, 24),
        Child = new StackPanel(),
    };

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold };

    /// <summary>
    /// Two-column row with a 190-unit label and a star value. The value sits in a read-only,
    /// borderless TextBox so text such as the device ID can be selected and copied.
    /// </summary>
    UIElement Line(string label, string value)
    {
        var g = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("MutedBrush") });
        var v = new TextBox
        {
            Text = value, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(v, 1);
        g.Children.Add(v);
        return g;
    }

    /// <summary>
    /// Known plan codes get display names, null or empty shows a dash, and any other code is shown
    /// unchanged.
    /// </summary>
    static string PlanName(string? plan) => plan switch
    { "pro" => "Pro", "trial" => "Deneme", "gift" => "Hediye", "standard" => "Standart", "" or null => "—", _ => plan };

    // unix saniye → yerel gün.ay.yıl
    static string FormatDate(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("dd.MM.yyyy");

    /// <summary>
    /// Turns an optional end date and a lock flag into the subscription card's texts, colours and
    /// tooltip, for both the expanded and collapsed layouts.
    /// </summary>
    void ShowSubscription(string plan, long? endUnix, bool locked)
    {
        // Counts whole local calendar days from today to the end date, for example 3 when it ends
        // three days from today. No end date gives int.MaxValue, which stands for "active" with no
        // count.
        int daysLeft = endUnix is long end
            ? (int)Math.Ceiling((DateTimeOffset.FromUnixTimeSeconds(end).LocalDateTime.Date - DateTime.Today).TotalDays)
            : int.MaxValue;
        // A locked license forces the expired state whatever the date says, and so does a date
        // already past.
        if (locked || daysLeft < 0) daysLeft = -1;

        (string headline, string note, string dot, string noteColor, string cardBg) = daysLeft switch
        {
            -1 => ("Abonelik sona erdi", "Satışa devam etmek için lütfen yenileyin", "#FCA5A5", "#FECACA", "#40EF4444"),
            0 => ("Bugün sona eriyor", "Lütfen aboneliğinizi yenileyin", "#FCA5A5", "#FECACA", "#38F87171"),
            <= 7 => ($"{daysLeft} gün kaldı", "Lütfen aboneliğinizi yenileyin", "#FCA5A5", "#FECACA", "#30F87171"),
            <= 14 => ($"{daysLeft} gün kaldı", "Yenilemeyi unutmayın", "#FCD34D", "#FDE68A", "#26FBBF24"),
            <= 30 => ($"{daysLeft} gün kaldı", "Yenileme zamanı yaklaşıyor", "#FDE68A", "#FDE68A", "#1FFFFFFF"),
            int.MaxValue => ("Abonelik aktif", "", "#86EFAC", "#D9FFFFFF", "#1FFFFFFF"),
            _ => ($"{daysLeft} gün kaldı", "Aboneliğiniz aktif", "#86EFAC", "#D9FFFFFF", "#1FFFFFFF"),
        };

        // The switch takes the first matching arm. For example, 10 days hits the 14-day arm, 45
        // days reaches the final arm, and only int.MaxValue gives the note-less "active" state.
        // Colours with eight hex digits carry an alpha channel.
        DaysLeftText.Text = headline;
        SubscriptionNote.Text = note;
        // An empty note is collapsed so it leaves no blank line on the card.
        SubscriptionNote.Visibility = note.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SubscriptionNote.Foreground = Hex(noteColor);
        SubscriptionDot.Fill = Hex(dot);
        SubscriptionCard.Background = Hex(cardBg);
        // The end date follows the plan name only when one is known.
        SubscriptionText.Text = endUnix is long e ? plan + " · " + FormatDate(e) : plan;
        // Daraltılmış barda yalnız kısa durum: tam hali ToolTip'te.
        SubscriptionShortDot.Fill = Hex(dot);
        // Short form for the narrow bar, for example "5 g" for five days left.
        SubscriptionShortText.Text = daysLeft switch { -1 => "Bitti", int.MaxValue => "Aktif", _ => daysLeft + " g" };
        // Only non-empty parts are joined with newlines, so the active state with no note gives a
        // two-line tooltip.
        _subscriptionTip = string.Join("\n", new[] { headline, note, SubscriptionText.Text }.Where(t => t.Length > 0));
        // Applied at once when collapsed; otherwise ApplyNav picks up the stored text on the next
        // collapse.
        if (AppSettings.Current.NavCollapsed) SubscriptionCard.ToolTip = _subscriptionTip;
    }

    /// <summary>
    /// ColorConverter accepts #RRGGBB and #AARRGGBB and throws on text it cannot parse.
    /// </summary>
    static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Immutable navigation entry bound through Nav.ItemsSource, holding the page key, titles,
    /// shortcut digit and a ready-built icon.
    /// </summary>
    sealed class NavItem
    {
        public NavItem(string key, string title, string subtitle, string icon, Key shortcut)
        {
            Key = key;
            Title = title;
            Subtitle = subtitle;
            Shortcut = shortcut;
            // A "path:" icon becomes a white-filled vector drawing; any other name loads a PNG
            // from the app's Assets/Icons resources, for example nav_sale.png.
            Icon = icon.StartsWith("path:", StringComparison.Ordinal)
                ? new DrawingImage(new GeometryDrawing(Brushes.White, null, Geometry.Parse(icon.Substring(5))))
                : new BitmapImage(new Uri($"pack://application:,,,/Assets/Icons/{icon}.png"));
        }

        public string Key { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public Key Shortcut { get; }
        public ImageSource Icon { get; }
    }
}
