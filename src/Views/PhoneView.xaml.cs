/*
 * Shows the phone pairing screen: a QR code and PIN, the Wi-Fi and Bluetooth endpoints, open
 * sessions, paired phones and a recent log, all read from HubServer and PairedPhoneRepository.
 * Change events from both sources queue Refresh on the dispatcher, and a one-second timer counts
 * the PIN down while the view is visible.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Hub;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>Telefon eşleme: bağlantı bilgileri, bağlı cihazlar, eşleşmiş telefonlar.</summary>
public partial class PhoneView : UserControl
{
    readonly System.Windows.Threading.DispatcherTimer _clock =
        new() { Interval = TimeSpan.FromSeconds(1) };
    string _lastUri = "";

    public PhoneView()
    {
        InitializeComponent();
        // BeginInvoke queues Refresh on the UI thread, so an event raised on any thread can still
        // touch the controls.
        HubServer.Changed += () => Dispatcher.BeginInvoke(Refresh);
        PairedPhoneRepository.Changed += () => Dispatcher.BeginInvoke(Refresh);
        _clock.Tick += (_, _) => UpdateExpiry();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // An expired PIN is replaced before the first paint, so the view never shows a
                // stale code.
                if (DateTime.Now > HubServer.PinExpires) HubServer.NewPin();
                Refresh();
                _clock.Start();
            }
            else _clock.Stop();
        };
    }

    void Refresh()
    {
        // Görünmeyen sekme yeniden çizilmez; sekme görünür olduğunda
        // IsVisibleChanged zaten tam yenileme yapıyor.
        if (!IsVisible) return;

        var uri = HubServer.PairingUri();
        // The QR image is only regenerated when the pairing URI changes, not on every refresh.
        if (uri != _lastUri)
        {
            QrImage.Source = BarcodeImages.QrCode(uri, 500);
            _lastUri = uri;
        }
        // Splits the PIN after three characters for readability, for example "123456" becomes "123
        // 456". This assumes the PIN has at least three characters.
        PinText.Text = HubServer.Pin.Substring(0, 3) + " " + HubServer.Pin.Substring(3);
        UpdateExpiry();

        var addrs = HubServer.LocalAddresses().ToList();
        // A TCP error message takes precedence over the address list.
        AddressText.Text = HubServer.TcpError ?? (addrs.Count == 0
            ? "Ağ bağlantısı yok"
            : "WiFi: " + string.Join("  ·  ", addrs.Select(a => $"{a}:{HubServer.Port}")));
        BluetoothText.Text = HubServer.BluetoothAddress is { } btaddr
            ? $"Bluetooth: açık ({btaddr})"
            : "Bluetooth: " + (HubServer.BluetoothError
                ?? (AppSettings.Current.HubBluetooth ? "başlatılıyor…" : "kapalı"));

        var sessions = HubServer.Sessions;
        ConnectedList.ItemsSource = sessions.Select(s => new TextBlock
        {
            Text = $"● {s.DeviceName}  ·  {s.Transport}  ·  {s.Remote}  ·  {s.ConnectedAt:HH:mm}'den beri",
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = (System.Windows.Media.Brush)FindResource("BrandDarkBrush"),
        }).ToList();
        NoConnected.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var paired = PairedPhoneRepository.All();
        PairedList.ItemsSource = paired.Select(p =>
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var revoke = new Button
            {
                Content = "Kaldır",
                Style = (Style)FindResource("SmallButton"),
                Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush"),
            };
            revoke.Click += (_, _) =>
            {
                if (MessageBox.Show(Window.GetWindow(this),
                        $"{p.Name} eşleşmesi kaldırılsın mı? Telefon tekrar QR okutmak zorunda kalır.",
                        "Talrivo", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                PairedPhoneRepository.Revoke(p.Id);
                // Open sessions are matched by device name, not by id, so any session whose name
                // equals the revoked phone's is closed.
                foreach (var s in HubServer.Sessions.Where(s => s.DeviceName == p.Name))
                    s.Dispose();
            };
            DockPanel.SetDock(revoke, System.Windows.Controls.Dock.Right);
            row.Children.Add(revoke);
            row.Children.Add(new TextBlock
            {
                Text = $"{p.Name}  ·  son görülme {(p.LastSeenAt is { } t ? Fmt.Local(t).ToString("dd.MM HH:mm") : "—")}",
                VerticalAlignment = VerticalAlignment.Center,
            });
            return row;
        }).ToList();
        NoPaired.Visibility = paired.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        LogList.ItemsSource = HubServer.RecentLog;
    }

    void UpdateExpiry()
    {
        // Example: with 4 min 7 s left, the label reads "04:07". TotalMinutes is used, so 75
        // minutes shows as "75:00" instead of wrapping.
        var left = HubServer.PinExpires - DateTime.Now;
        if (left <= TimeSpan.Zero)
        {
            // When time has run out, a new PIN is requested and the label is not written on this
            // tick.
            HubServer.NewPin();
            return;
        }
        PinExpiry.Text = $"{(int)left.TotalMinutes:00}:{left.Seconds:00} sonra yenilenir";
    }

    void OnNewPin(object sender, RoutedEventArgs e) => HubServer.NewPin();
}
