/*
 * Accepts handheld terminal connections on a TCP port and, when settings enable it, on a Bluetooth
 * RFCOMM service. Each accepted stream is wrapped in a HubSession that runs on the thread pool
 * until it ends. Start must be called first: it sets the running flag that both accept loops
 * check, issues a PIN, and subscribes to product changes so that terminals get a debounced
 * catalog_changed message. The session list, the log and the debounce timer are reached from
 * accept loops, session tasks and timer callbacks, so they are touched only under Gate. UI-facing
 * events are raised through OnUi so that WPF listeners run on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Ui;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.Hub
{
    /// <summary>
    /// WiFi (TCP) ve Bluetooth RFCOMM üzerinden gelen el terminali bağlantıları.
    /// PIN tek kullanımlıktır: ilk doğru eşleştirme sonrası yeniden üretilir.
    /// </summary>
    public static class HubServer
    {
        /// <summary>
        /// Service id that the Bluetooth listener is advertised under; a terminal has to request
        /// this id to reach the hub.
        /// </summary>
        public static readonly Guid BluetoothService =
            new Guid("6f9a6c2e-5b1a-4a8e-9d3f-4b6b8b2a1c01");

        /// <summary>
        /// A PIN is accepted for 10 minutes after NewPin sets it; TryConsumePin rejects it once
        /// DateTime.Now passes PinExpires.
        /// </summary>
        private static readonly TimeSpan PinLifetime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Lock for SessionList, LogLines and the creation of _catalogPush, which the accept loops,
        /// session tasks, timer callbacks and the UI thread all reach.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Holds every open session, authenticated or not; a session is added when its connection
        /// is accepted and removed once its RunAsync completes.
        /// </summary>
        private static readonly List<HubSession> SessionList = new List<HubSession>();
        /// <summary>
        /// Newest-first log lines, capped at 200 by Write.
        /// </summary>
        private static readonly List<string> LogLines = new List<string>();
        private static TcpListener _tcp;
        private static BluetoothListener _bluetooth;
        /// <summary>
        /// Both accept loops check this flag; Stop clears it so that the loops exit instead of
        /// accepting again.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// Created on the first product change and then reused; each later change pushes its due
        /// time forward.
        /// </summary>
        private static Timer _catalogPush;

        public static event Action Changed;
        public static event Action<LabelBatchRequest> LabelBatchReceived;

        public static string Pin { get; private set; } = "";
        public static DateTime PinExpires { get; private set; }
        public static int Port { get; private set; }
        public static string TcpError { get; private set; }
        public static string BluetoothAddress { get; private set; }
        public static string BluetoothError { get; private set; }

        /// <summary>
        /// Only authenticated sessions are exposed, and they are returned as a copy taken under the
        /// lock so callers can enumerate it while sessions join or leave.
        /// </summary>
        public static IReadOnlyList<HubSession> Sessions
        {
            get { lock (Gate) return SessionList.Where(s => s.Authenticated).ToList(); }
        }

        /// <summary>
        /// A snapshot copy, so the UI can enumerate it while Write keeps inserting lines.
        /// </summary>
        public static IReadOnlyList<string> RecentLog
        {
            get { lock (Gate) return LogLines.ToList(); }
        }

        /// <summary>Yayını başlatır. İkinci çağrı yoksayılır.</summary>
        public static void Start()
        {
            // Repeated calls while the hub is running return here, so the listeners are not opened
            // twice.
            if (_running)
                return;
            _running = true;
            NewPin();
            Port = AppSettings.Current.HubPort;

            // Removing the handler before adding it keeps a single subscription when Start runs
            // again after Stop.
            ProductRepository.Changed -= ScheduleCatalogPush;
            ProductRepository.Changed += ScheduleCatalogPush;

            try
            {
                _tcp = new TcpListener(IPAddress.Any, Port);
                _tcp.Start();
                // The accept loop is started but not awaited; Start continues at once while the
                // loop runs until the listener stops.
                AcceptTcpLoop(_tcp);
                Write($"WiFi dinleniyor: port {Port}");
            }
            catch (SocketException ex)
            {
                // A port that cannot be opened is recorded in TcpError and logged, and Bluetooth
                // startup still goes ahead.
                TcpError = $"Port {Port} açılamadı: {ex.Message}";
                Write(TcpError);
            }

            // The Bluetooth accept call blocks, so it gets its own background thread, which does
            // not keep the process alive.
            if (AppSettings.Current.HubBluetooth)
                new Thread(BluetoothLoop) { IsBackground = true, Name = "Talrivo Bluetooth" }.Start();

            Changed?.Invoke();
        }

        public static void Stop()
        {
            // The flag is cleared before the listeners stop, so the exceptions that the pending
            // accepts then throw end both loops without being reported as errors.
            _running = false;
            try { _tcp?.Stop(); } catch (SocketException) { }
            try { _bluetooth?.Stop(); } catch (Exception) { }
            lock (Gate)
            {
                // Disposes every tracked session, authenticated or not, from a snapshot of the
                // list.
                foreach (var s in SessionList.ToList())
                    s.Dispose();
            }
        }

        /// <summary>Yeni 6 haneli PIN üretir ve geçerlilik süresini sıfırlar.</summary>
        public static string NewPin()
        {
            var bytes = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // Four random bytes give a uint that is reduced to 0–999999 and zero-padded to six
            // digits, e.g. 4,000,000,123 % 1,000,000 = 123 → "000123".
            uint value = BitConverter.ToUInt32(bytes, 0) % 1000000;
            Pin = value.ToString("D6");
            PinExpires = DateTime.Now.Add(PinLifetime);
            Changed?.Invoke();
            return Pin;
        }

        internal static bool TryConsumePin(string pin)
        {
            // A PIN passes only when it equals the current Pin and has not expired. On success a
            // fresh PIN is issued through OnUi, so the PIN just used stops working; off the UI
            // thread that replacement is queued rather than immediate.
            if (pin != Pin || DateTime.Now > PinExpires)
                return false;
            OnUi(() => NewPin());
            return true;
        }

        /// <summary>Terminalin eşleştirme için kullanacağı bağlantı bilgisi.</summary>
        public static string PairingUri()
        {
            string hosts = string.Join(",", LocalAddresses());
            string uri = $"talrivo://pair?h={hosts}&p={Port}&pin={Pin}";
            // BluetoothAddress is set only after BluetoothLoop finds a radio, so a URI built
            // before that point, or on a machine without a radio, has no bt part.
            if (BluetoothAddress != null)
                uri += "&bt=" + BluetoothAddress;
            return uri + "&n=" + Uri.EscapeDataString(Environment.MachineName);
        }

        /// <summary>Yerel IPv4 adresleri; kablosuz adaptörler önce gelir. Loopback ve tünel
        /// adaptörleri ile 169.254 adresleri atılır.</summary>
        public static IEnumerable<string> LocalAddresses()
        {
            // Interfaces that are up and are neither loopback nor tunnel are ordered wireless
            // first; OrderBy is stable, so the rest keep their enumeration order. Only IPv4
            // addresses outside 169.254.x.x are kept, and Distinct drops an address that two
            // adapters share.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n =>
                    n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType !=
                       NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType !=
                       NetworkInterfaceType.Tunnel)
                // Wi-Fi adaptörleri başa alınır.
                .OrderBy(n => n.NetworkInterfaceType
                          == NetworkInterfaceType.Wireless80211 ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal)))
                .Select(a => a.ToString())
                .Distinct();
        }

        /// <summary>Mağaza ve abonelik bilgisi.</summary>
        public static JObject MarketJson()
        {
            var m = License.LicenseManager.Current?.Market;
            var p = License.LicenseManager.Payload;
            // Each field prefers the current market, then falls back to the license payload; the
            // name finally falls back to "Talrivo".
            long? subEnd = m?.SubscriptionEndsAt ?? p?.SubscriptionEnd;
            return new JObject
            {
                ["name"] = m?.Name ?? p?.MarketName ?? "Talrivo",
                ["logoUrl"] = m?.LogoUrl,
                ["themeHex"] = Theme.EffectiveHex,
                ["address"] = m?.Address,
                ["phone"] = m?.Phone,
                ["receiptFooter"] = m?.ReceiptFooter,
                ["subscriptionEndsAt"] = subEnd,
                ["subscriptionActive"] = SubscriptionActive()
            };
        }

        public static bool SubscriptionActive() => License.LicenseManager.CanOperate;

        /// <summary>Açık bağlantılara market bilgisini gönderir.</summary>
        public static void BroadcastMarketInfo()
        {
            // The JSON is built once and sent to each authenticated session; connections that have
            // not authenticated receive nothing.
            var json = MarketJson();
            foreach (var s in Sessions)
                s.Send("market_info", json);
        }

        /// <summary>Master veri değiştiğinde bağlı terminallere haber verilir. Art arda gelen
        /// değişiklikler 1,5 sn'lik bir zamanlayıcıyla tek bildirimde birleştirilir.</summary>
        private static void ScheduleCatalogPush()
        {
            // Each call re-arms a one-shot timer for 1500 ms, so changes at 0, 1.0 and 2.0 s
            // produce a single push at 3.5 s. The timer is created disarmed (Infinite) under Gate,
            // so concurrent callers share one instance.
            lock (Gate)
            {
                if (_catalogPush == null)
                    _catalogPush = new Timer(
                        _ => PushCatalogChanged(), null,
                        Timeout.Infinite, Timeout.Infinite);
                _catalogPush.Change(1500, Timeout.Infinite);
            }
        }

        private static void PushCatalogChanged()
        {
            // Only a timestamp from Db.Now is sent, not the changed records.
            var hint = new JObject
            {
                ["until"] = Db.Now()
            };
            // Runs on the timer's thread-pool callback, not on the UI thread.
            foreach (var s in Sessions)
                s.Send("catalog_changed", hint);
        }

        internal static void SessionAuthenticated(HubSession session)
        {
            Write($"{session.DeviceName} bağlandı ({session.Transport})");
            // The log line is written from the calling thread, while the sound and the Changed
            // event run on the UI thread.
            OnUi(() =>
            {
                Audio.Sounds.Connected();
                Changed?.Invoke();
            });
        }

        internal static void RaiseLabelBatch(LabelBatchRequest request)
        {
            Write($"{request.Session.DeviceName}: {request.Count} etiket talebi");
            OnUi(() =>
            {
                // This check runs on the UI thread. With no handler attached, the request is
                // completed as failed with count 0 and reason no_operator instead of being
                // dropped.
                if (LabelBatchReceived == null)
                {
                    request.Complete(false, 0, "no_operator");
                    return;
                }
                LabelBatchReceived(request);
            });
        }

        internal static void Write(string line)
        {
            lock (Gate)
            {
                // Each line is inserted at index 0, and once the count passes 200 the oldest
                // (last) line is removed, so the list never holds more than 200.
                LogLines.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
                if (LogLines.Count > 200)
                    LogLines.RemoveAt(LogLines.Count - 1);
            }
            OnUi(() => Changed?.Invoke());
        }

        internal static void OnUi(Action action)
        {
            // With no WPF application (dispatcher null), or when already on its thread, the action
            // runs inline; otherwise it is queued with BeginInvoke and this method returns without
            // waiting.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        private static async Task AcceptTcpLoop(TcpListener listener)
        {
            while (_running)
            {
                TcpClient client;
                // Stopping the listener makes the pending accept throw one of the caught
                // exceptions, which ends the loop.
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    break;
                }
                // NoDelay disables Nagle batching, so small messages go out immediately.
                client.NoDelay = true;
                string address = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
                // The remote IP, or "?" if none is available, becomes the session's address, and
                // the session closes the TcpClient through the callback.
                Run(new HubSession(client.GetStream(), "WiFi", address, () => client.Close()));
            }
        }

        private static void BluetoothLoop()
        {
            try
            {
                var radio = BluetoothRadio.Default;
                // Without a radio, BluetoothError is set, listeners are notified and the thread
                // ends without listening.
                if (radio == null)
                {
                    BluetoothError = "Bu bilgisayarda Bluetooth bulunamadı.";
                    OnUi(() => Changed?.Invoke());
                    return;
                }
                BluetoothAddress = FormatAddress(radio.LocalAddress.ToString());
                _bluetooth = new BluetoothListener(BluetoothService) { ServiceName = "Talrivo Hub" };
                _bluetooth.Start();
                Write("Bluetooth dinleniyor");
                OnUi(() => Changed?.Invoke());
                // Blocking accepts continue until Stop closes the listener, which makes the accept
                // throw into the catch below.
                while (_running)
                {
                    var client = _bluetooth.AcceptBluetoothClient(); // Engelleyen çağrı, bu iş parçacığında.
                    Run(new HubSession(client.GetStream(), "Bluetooth", client.RemoteMachineName ?? "Bluetooth", () => client.Close()));
                }
            }
            catch (Exception ex)
            {
                // An exception raised after Stop cleared _running is the expected result of
                // closing the listener, so it is not reported.
                if (_running)
                {
                    BluetoothError = "Bluetooth başlatılamadı: " + ex.Message;
                    Write(BluetoothError);
                }
            }
        }

        private static void Run(HubSession session)
        {
            // The session is tracked before its task starts, so Stop can dispose it; once RunAsync
            // completes it is removed, and its departure is logged only if it had authenticated.
            lock (Gate) { SessionList.Add(session); }
            Task.Run(async () =>
            {
                await session.RunAsync().ConfigureAwait(false);
                lock (Gate) { SessionList.Remove(session); }
                if (session.Authenticated)
                    Write($"{session.DeviceName} ayrıldı");
            });
        }

        private static string FormatAddress(string raw)
        {
            // Only hex digits are kept; exactly 12 of them become six colon-separated upper-case
            // pairs, e.g. "0123456789ab" → "01:23:45:67:89:AB". Any other count returns the input
            // unchanged.
            var hex = new string(raw.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (hex.Length != 12)
                return raw;
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }
    }
}
