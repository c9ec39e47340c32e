/*
 * Serves one phone connection. It reads newline-delimited JSON from the stream and dispatches each
 * message by its "type" field to a handler. Each handler replies through Send with a "ref" that
 * echoes the request id. Until a "hello" carrying a known token or a fresh pin succeeds, any other
 * message gets an "unauthorized" error and the session closes. Handlers read and change the PC's
 * products, sales, customers and labels through the repositories and services, and pass sound and
 * product writes to HubServer.OnUi. The watchdog timer, the read loop and the handlers can each
 * end the session through Dispose, which runs the close callback once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.Hub
{
    /// <summary>
    /// Bir telefon bağlantısı ve protokol mesajları. Her mesaj tek satır
    /// JSON; satır sınırı olarak "\n" kullanılır.
    /// </summary>
    public sealed partial class HubSession : IDisposable
    {
        /// <summary>
        /// The reader and the writer both wrap this one stream, so disposing it ends reading and
        /// writing together.
        /// </summary>
        private readonly Stream _stream;
        private readonly StreamReader _reader;
        /// <summary>
        /// UTF8Encoding(false) emits no byte-order mark, so the first line the phone receives
        /// starts directly with JSON. AutoFlush is off, so written text stays buffered until the
        /// writer is flushed.
        /// </summary>
        private readonly StreamWriter _writer;
        /// <summary>
        /// This callback is supplied by whoever created the session. Dispose invokes it once, after
        /// the stream is closed.
        /// </summary>
        private readonly Action _onClose;
        private bool _closed;
        private readonly object _writeLock = new object();

        // Güvensiz istemciyi (slowloris) ya da ölü TCP bağlantılarını atmak için:
        // kimliği doğrulanmamış oturum kısa sürede "merhaba" atmak zorunda; bağlandıktan
        // sonra da uzun süre etkinlik yoksa düşürülür.
        private static readonly TimeSpan HelloLimit = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(60);
        /// <summary>
        /// The read loop writes this field and the watchdog reads it from a pool thread. It starts
        /// at construction time, so a paired session that never sends anything is measured from the
        /// connection.
        /// </summary>
        private DateTime _lastActivity = DateTime.UtcNow;
        /// <summary>Gelen bir satırın alabileceği en büyük uzunluk; aşılırsa oturum düşürülür (bellek koruması).</summary>
        private const int MaxLineChars = 1000000;

        /// <summary>
        /// Holds the placeholder until a hello supplies a name. Log lines written before then show
        /// "Telefon".
        /// </summary>
        public string DeviceName { get; private set; } = "Telefon";
        public string AppVersion { get; private set; } = "";
        /// <summary>
        /// This is local time, so the watchdog converts it to UTC before subtracting it from
        /// DateTime.UtcNow.
        /// </summary>
        public DateTime ConnectedAt { get; } = DateTime.Now;

        public HubSession(Stream stream, string transport, string remote, Action onClose = null)
        {
            _stream = stream;
            _reader = new StreamReader(stream, new UTF8Encoding(false));
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = false };
            _onClose = onClose;
            Transport = transport;
            Remote = remote;
        }

        public string Transport { get; }
        public string Remote { get; }
        public bool Authenticated { get; private set; }

        public async Task RunAsync()
        {
            // Ölü bağlantılar (Wi-Fi'den çıkan telefon) TCP okumasını sonsuza dek takılı bırakabilir;
            // belirli aralıklarla kontrol edip düşürürüz, telefon da yeniden bağlanır.
            var watchdog = new System.Threading.Timer(_ =>
            {
                // The limit depends on pairing: an unpaired session gets 10 seconds to send
                // "hello", and a paired one is dropped after 60 seconds without any incoming data.
                // The timer runs on a pool thread every second, so Dispose can happen while
                // ReadAsync is pending. The read then fails and the catch below handles it.
                // The hello limit counts from the connection, the idle limit from the last data.
                TimeSpan limit = Authenticated ? IdleLimit : HelloLimit;
                DateTime from = Authenticated ? _lastActivity : ConnectedAt.ToUniversalTime();
                if (DateTime.UtcNow - from > limit) Dispose();
            }, null, 1000, 1000);
            try
            {
                try
                {
                    var buffer = new char[8192];
                    var line = new StringBuilder();
                    // Checking _closed here lets a Dispose from the watchdog or a handler stop the
                    // loop at the next chunk, even when ReadAsync did not fail.
                    while (!_closed)
                    {
                        int n = await _reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                        // Zero characters read means the phone closed its side of the stream, so
                        // the loop ends and the finally block disposes.
                        if (n <= 0) break;
                        // Activity is stamped once per received chunk, not per complete line. A
                        // paired client that sends a long line slowly still counts as active.
                        _lastActivity = DateTime.UtcNow;
                        for (int i = 0; i < n; i++)
                        {
                            char c = buffer[i];
                            if (c == '\n')
                            {
                                // Trimming removes surrounding spaces and tabs as well, so a
                                // whitespace-only line becomes empty and is skipped without a
                                // reply.
                                string text = line.ToString().Trim();
                                line.Clear();
                                if (text.Length > 0) Handle(text);
                                // A handler may have disposed the session, for example after a
                                // failed pairing. Returning here stops the rest of the buffered
                                // characters from being handled on a closed session.
                                if (_closed) return;
                            }
                            else if (c != '\r')
                            {
                                // Example: a run of 1,000,000 characters without '\n' fills the
                                // builder, and the next non-'\r' character closes the session
                                // instead of growing it further.
                                if (line.Length >= MaxLineChars) return; // bozuk/kötü niyetli akış — oturumu kapat
                                line.Append(c);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException
                                           || ex is InvalidOperationException) { }
                finally { Dispose(); }
            }
            finally { watchdog.Dispose(); }
        }

        public void Dispose()
        {
            // The _closed flag keeps repeated Dispose calls from the watchdog, the read loop and
            // the handlers from invoking _onClose again; it is set atomically, so only one caller
            // passes.
            if (System.Threading.Interlocked.Exchange(ref _closed, true)) return;
            // Closing the stream makes any pending ReadAsync fail, and RunAsync's catch absorbs
            // that failure.
            try { _stream.Dispose(); } catch (IOException) { }
            _onClose?.Invoke();
        }

        // ------------------------------------------------------------ protokol

        private void Handle(string text)
        {
            JObject msg;
            // Malformed JSON gets an error with a null ref because no id could be read, and the
            // session stays open.
            try { msg = JObject.Parse(text); }
            catch (JsonException) { Error(null, "bad_request", "Geçersiz JSON"); return; }

            string id = msg.Value<string>("id");
            string type = msg.Value<string>("type") ?? "";
            // A missing or non-object body becomes an empty object, so handlers can call Value on
            // it without null checks.
            var body = msg["body"] as JObject ?? new JObject();

            // Kimlik doğrulanmadan yalnızca "hello" kabul edilir.
            if (!Authenticated && type != "hello")
            {
                Error(id, "unauthorized", "Önce eşleşme gerekli");
                // An unpaired client gets a single error reply before the connection is closed.
                Dispose();
                return;
            }

            try
            {
                switch (type)
                {
                    case "hello": Hello(id, body); break;
                    case "ping": Send("pong", new JObject { ["ref"] = id }); break;
                    case "catalog_query": CatalogQuery(id, body); break;
                    case "catalog_sync": CatalogSync(id, body); break;
                    case "product_upsert": ProductUpsert(id, body); break;
                    case "sale": Sale(id, body); break;
                    case "label_batch": LabelBatch(id, body); break;
                    case "label_templates": LabelTemplates(id); break;
                    case "customers": Customers(id); break;
                    case "customer_save": CustomerSave(id, body); break;
                    case "customer_ledger": CustomerLedger(id, body); break;
                    case "customer_entry": CustomerEntry(id, body); break;
                    case "product_lookup": ProductLookup(id, body); break;
                    default: Error(id, "unsupported", "Desteklenmeyen mesaj: " + type); break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler is logged with the device name and turned into an
                // "internal" error reply, so one bad message does not end the session.
                HubServer.Write($"{DeviceName}: {type} hatası — {ex.Message}");
                Error(id, "internal", "PC'de hata oluştu");
            }
        }

        private void Hello(string id, JObject body)
        {
            // Clean trims the name and caps it at 60 characters. An empty name keeps the "Telefon"
            // default, and deviceId falls back to that name.
            DeviceName = Clean(body.Value<string>("deviceName")) ?? "Telefon";
            AppVersion = body.Value<string>("appVersion") ?? "";
            string deviceId = Clean(body.Value<string>("deviceId")) ?? DeviceName;

            string token = body.Value<string>("token");
            string pin = body.Value<string>("pin");

            // A token takes priority. When a token is present, any pin in the same message is
            // ignored and is not consumed.
            if (!string.IsNullOrEmpty(token))
            {
                var paired = PairedPhoneRepository.FindByToken(token);
                if (paired == null)
                {
                    Error(id, "unauthorized", "Bu telefonun eşleşmesi kaldırılmış. QR kodu yeniden okutun.");
                    Dispose();
                    return;
                }
                // Touch stores the name the phone now reports on the existing pairing record.
                PairedPhoneRepository.Touch(paired.Id, DeviceName);
            }
            else if (!string.IsNullOrEmpty(pin) && HubServer.TryConsumePin(pin))
            {
                // The pin is consumed before pairing, so the same pin cannot pair a second phone.
                // The new token goes back in "welcome" for the phone to use on later hellos.
                token = PairedPhoneRepository.Pair(deviceId, DeviceName);
            }
            else
            {
                Error(id, "bad_pin", "Eşleşme kodu hatalı veya süresi dolmuş");
                Dispose();
                return;
            }

            // Authenticated is set before "welcome" is sent, so other message types are accepted
            // from here on. The watchdog also switches to the idle limit.
            Authenticated = true;
            Send("welcome", new JObject
            {
                ["ref"] = id,
                ["token"] = token,
                ["pcName"] = Environment.MachineName,
                ["market"] = HubServer.MarketJson(),
                ["features"] = new JArray("sale", "label_batch", "label_templates", "catalog_query",
                                          "catalog_sync", "product_upsert", "customers",
                                          "product_lookup", "split_payment"),
            });
            HubServer.SessionAuthenticated(this);
        }

        /// <summary>
        /// Answers with found=false and no product fields when CatalogService.Resolve finds nothing
        /// for the trimmed barcode.
        /// </summary>
        private void CatalogQuery(string id, JObject body)
        {
            string barcode = (body.Value<string>("barcode") ?? "").Trim();
            var match = CatalogService.Resolve(barcode);
            var result = new JObject { ["ref"] = id, ["barcode"] = barcode, ["found"] = match != null };
            if (match != null)
            {
                result["name"] = match.Product.Name;
                result["priceKurus"] = match.Product.PriceKurus;
                result["stock"] = match.Product.Stock;
                result["unit"] = match.Product.Unit;
            }
            Send("catalog_result", result);
        }

        private void CatalogSync(string id, JObject body)
        {
            // A missing "since" value becomes 0.
            long since = body.Value<long?>("since") ?? 0;
            // asOf is taken before the query runs, and the phone receives it as "until" as the
            // point to resume from.
            long asOf = Db.Now();
            var changed = ProductRepository.ChangedSince(since, 20000);
            // A full page ends just before its last row's time, so the rows beyond the cap (and any
            // that share that time) come with the next sync instead of being skipped.
            if (changed.Count == 20000) asOf = changed[^1].UpdatedAt - 1;
            var rows = new JArray(
                changed.Select(p => (JToken)new JObject
                {
                    ["barcode"] = p.Barcode, ["name"] = p.Name, ["priceKurus"] = p.PriceKurus,
                    ["stock"] = p.Stock, ["unit"] = p.Unit, ["updatedAt"] = p.UpdatedAt,
                }));
            Send("catalog_snapshot", new JObject { ["ref"] = id, ["until"] = asOf, ["products"] = rows });
        }

        private void ProductUpsert(string id, JObject body)
        {
            string barcode = (body.Value<string>("barcode") ?? "").Trim();
            string name = (body.Value<string>("name") ?? "").Trim();
            if (barcode.Length == 0 || name.Length == 0)
                Error(id, "bad_request", "Barkod ve ad gerekli");
            else
            {
                // The write runs through HubServer.OnUi. A missing price or stock becomes 0, and
                // the unit may be null.
                HubServer.OnUi(() => ProductRepository.UpsertFromPhone(barcode, name,
                    body.Value<long?>("priceKurus") ?? 0,
                    body.Value<int?>("stock") ?? 0,
                    body.Value<string>("unit")));
                // The ack reports ok once the write has been passed to OnUi. Missing barcode or
                // name yields bad_request instead.
                Send("ack", new JObject { ["ref"] = id, ["ok"] = true });
            }
        }

        private void Sale(string id, JObject body)
        {
            // The subscription is checked before any item is parsed, so an expired PC rejects the
            // sale whole.
            if (!HubServer.SubscriptionActive())
            {
                // Kararı her zaman PC verir; telefon asla yerel abonelik kararı vermez.
                Error(id, "subscription_expired", "Abonelik süresi dolmuş");
                return;
            }

            var items = (body["items"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(i =>
                {
                    // quantityMilli is used when present. Otherwise the piece count, defaulting to
                    // 1 and raised to at least 1, is multiplied by 1000. Example: quantity 3 gives
                    // 3000, quantity 0 or a missing quantity gives 1000.
                    int quantity = i.Value<int?>("quantityMilli") ?? Math.Max(1, i.Value<int?>("quantity") ?? 1) * 1000;
                    long price = i.Value<long?>("unitPriceKurus") ?? 0;
                    string barcode = i.Value<string>("barcode") ?? "";
                    // A barcode known to the PC supplies the stored barcode and, when the phone
                    // sends no vatRate, the stored VAT rate. Unknown barcodes keep the phone's
                    // text and a VAT rate of 0.
                    var known = barcode.Length > 0 ? ProductRepository.Find(barcode) : null;
                    return new SaleLine
                    {
                        Barcode = known?.Barcode ?? barcode,
                        Name = i.Value<string>("name") ?? "Ürün",
                        Unit = i.Value<string>("unit") ?? "adet",
                        UnitPriceKurus = price,
                        QuantityMilli = quantity,
                        LineTotalKurus = Fmt.LineTotal(price, quantity),
                        VatRate = i.Value<int?>("vatRate") ?? known?.VatRate ?? 0,
                    };
                }).ToList();

            // Non-object entries in "items" were skipped by OfType, so an array holding only such
            // entries also ends here.
            if (items.Count == 0)
            {
                Error(id, "bad_request", "Satışta ürün yok");
                return;
            }

            // Only card, split and credit are recognized. Any other or missing paymentType is
            // recorded as cash.
            string payment = body.Value<string>("paymentType") switch
            {
                PaymentTypes.Card => PaymentTypes.Card,
                PaymentTypes.Split => PaymentTypes.Split,
                PaymentTypes.Credit => PaymentTypes.Credit,
                _ => PaymentTypes.Cash,
            };

            // Veresiyede müşteri zorunlu; boş müşteriyle veresiye açılmaz.
            Customer credit = payment == PaymentTypes.Credit ? CreditCustomer(body) : null;
            if (payment == PaymentTypes.Credit && credit == null)
            {
                Error(id, "bad_request", "Veresiye satış için müşteri adı gerekli");
                return;
            }

            // A phone-supplied createdAt is used when present; otherwise the PC's Db.Now() is
            // used.
            var record = new SaleRecord
            {
                CreatedAt = body.Value<long?>("createdAt") ?? Db.Now(),
                PaymentType = payment,
                PaidKurus = body.Value<long?>("paidKurus") ?? 0,
                CardKurus = body.Value<long?>("cardKurus") ?? 0,
                Source = "phone",
                DeviceName = DeviceName,
                ClientSaleId = body.Value<string>("clientSaleId"),
                CustomerId = credit?.Id,
                CustomerName = credit?.Name,
                Items = items,
            };

            bool printReceipt = AppSettings.Current.ReceiptAutoPrint;
            var result = SaleService.Complete(record, printReceipt);

            // A duplicate result skips the log line and the sale sound. The ack below is still
            // sent and carries the result's SaleId.
            if (!result.Duplicate)
            {
                HubServer.Write($"{DeviceName}: satış #{result.SaleId} — {Fmt.Tl(record.TotalKurus)}"
                    + (result.PrintError == null ? "" : $" (fiş: {result.PrintError})"));
                // The sound is played through HubServer.OnUi.
                HubServer.OnUi(() => Sounds.SaleDone());
            }

            Send("ack", new JObject
            {
                ["ref"] = id, ["ok"] = true, ["saleId"] = result.SaleId,
                ["printed"] = result.Printed,
            });
        }

        private void LabelBatch(string id, JObject body)
        {
            if (!HubServer.SubscriptionActive())
            {
                Error(id, "subscription_expired", "Abonelik süresi dolmuş");
                return;
            }
            // A missing batchId is replaced by a new GUID string.
            string batchId = body.Value<string>("batchId") ?? Guid.NewGuid().ToString();
            var items = (body["items"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(i => new LabelItem
                {
                    Barcode = i.Value<string>("barcode") ?? "",
                    Name = i.Value<string>("name") ?? "",
                    PriceKurus = i.Value<long?>("priceKurus") ?? 0,
                    Unit = i.Value<string>("unit") ?? "adet",
                    Copies = Math.Max(1, Math.Min(100, i.Value<int?>("copies") ?? 1)),
                    Domestic = Product.DomesticByBarcode(i.Value<string>("barcode") ?? ""),
                })
                .Where(i => i.Name.Length > 0 || i.Barcode.Length > 0).ToList();

            // Etiket verisi PC'den; telefon stale veri göndermiş olsa bile güncel eşleri kullan.
            foreach (var item in items.Where(i => i.Barcode.Length > 0))
            {
                var fresh = ProductRepository.Find(item.Barcode);
                // A barcode the PC does not know keeps the phone's name, price and unit.
                if (fresh == null) continue;
                item.Name = fresh.Name;
                item.PriceKurus = fresh.PriceKurus;
                item.OldPriceKurus = fresh.OldPriceKurus;
                item.Unit = fresh.Unit;
                item.Domestic = fresh.IsDomestic;
            }

            // The ack says the batch was queued. It is sent before RaiseLabelBatch, so it does not
            // wait for printing. The optional templateId is passed on unchanged, possibly null.
            Send("ack", new JObject { ["ref"] = id, ["ok"] = true, ["queued"] = true });
            HubServer.RaiseLabelBatch(new LabelBatchRequest(this, batchId, items, body.Value<long?>("templateId")));
        }

        private void LabelTemplates(string id)
        {
            var templates = LabelTemplateRepository.All();
            // The template named in settings comes first. If none matches, the one flagged
            // IsDefault is used. If neither exists, defaultId is null.
            LabelTemplate selected = templates.FirstOrDefault(t =>
                t.Id == AppSettings.Current.DefaultLabelTemplateId)
                ?? templates.FirstOrDefault(t => t.IsDefault);
            long? defaultId = selected?.Id;
            Send("ack", new JObject
            {
                ["ref"] = id,
                ["ok"] = true,
                ["defaultId"] = defaultId,
                ["templates"] = new JArray(templates.Select(t => (JToken)new JObject
                {
                    ["id"] = t.Id,
                    ["name"] = t.Name,
                    ["widthMm"] = t.WidthMm,
                    ["heightMm"] = t.HeightMm,
                })),
            });
        }

        private void ProductLookup(string id, JObject body)
        {
            string barcode = (body.Value<string>("barcode") ?? "").Trim();
            if (barcode.Length == 0)
            {
                Error(id, "bad_request", "Barkod gerekli");
                return;
            }
            // The suggestion is fetched on a pool task, so Handle returns at once. The reply
            // arrives later, and the phone matches it by its "ref".
            _ = Task.Run(async () =>
            {
                var suggestion = await License.TalrivoApi.ProductSuggestionAsync(barcode).ConfigureAwait(false);
                // found is false when the suggestion is null, and then no name or price is sent.
                var result = new JObject { ["ref"] = id, ["ok"] = true, ["barcode"] = barcode, ["found"] = suggestion != null };
                if (suggestion != null)
                {
                    result["name"] = suggestion.Name;
                    result["priceKurus"] = suggestion.PriceKurus;
                }
                Send("ack", result);
            });
        }

        /// <summary>Veresiye satışın müşterisini bul ya da oluştur.
        /// <c>customerId</c> > 0 ise ve kayıt varsa o müşteri döner. Değilse <c>customerName</c> ile kayıt araması yapılır;
        /// adı birebir eşleşen yoksa yeni kart yaratılır. Ad boşsa null.</summary>
        private static Customer CreditCustomer(JObject body)
        {
            // A missing or non-positive customerId skips the id lookup and goes straight to the
            // name.
            long cid = body.Value<long?>("customerId") ?? 0;
            if (cid > 0)
            {
                var existing = CustomerRepository.Get(cid);
                if (existing != null) return existing;
            }
            string name = Clean(body.Value<string>("customerName"));
            if (name == null) return null;
            // Stored names are trimmed and compared ignoring case under the current culture. The
            // cleaned name is at most 60 characters, so a longer name can only match a stored name
            // of that length.
            var found = CustomerRepository.Search(name)
                .FirstOrDefault(c => string.Equals(c.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
            if (found != null) return found;
            // A new card takes the cleaned phone number, or an empty string when none is given.
            return CustomerRepository.Save(new Customer { Name = name, Phone = Clean(body.Value<string>("customerPhone")) ?? "" });
        }

        private static JObject CustomerJson(Customer c) => new JObject
        {
            ["id"] = c.Id, ["name"] = c.Name, ["phone"] = c.Phone, ["note"] = c.Note, ["balanceKurus"] = c.BalanceKurus,
        };

        private void Customers(string id)
        {
            // The reply includes CustomerRepository.TotalBalance() alongside each customer's own
            // balance.
            var list = CustomerRepository.Search(null);
            Send("ack", new JObject
            {
                ["ref"] = id, ["ok"] = true,
                ["totalKurus"] = CustomerRepository.TotalBalance(),
                ["customers"] = new JArray(list.Select(CustomerJson)),
            });
        }

        private void CustomerSave(string id, JObject body)
        {
            string name = Clean(body.Value<string>("name"));
            if (name == null) { Error(id, "bad_request", "Müşteri adı gerekli"); return; }
            long cid = body.Value<long?>("id") ?? 0;
            // A positive id edits an existing customer. Any other id creates a new one, and an id
            // that is not found yields not_found.
            var c = cid > 0 ? CustomerRepository.Get(cid) : new Customer();
            if (c == null) { Error(id, "not_found", "Müşteri PC'de bulunamadı"); return; }
            c.Name = name;
            c.Phone = (body.Value<string>("phone") ?? "").Trim();
            c.Note = (body.Value<string>("note") ?? "").Trim();
            CustomerRepository.Save(c);
            HubServer.Write($"{DeviceName}: müşteri {(cid > 0 ? "güncellendi" : "eklendi")} — {c.Name}");
            // The customer is read again after saving so the reply holds the stored values. The
            // in-memory object is sent if the read returns null.
            Send("ack", new JObject { ["ref"] = id, ["ok"] = true, ["customer"] = CustomerJson(CustomerRepository.Get(c.Id) ?? c) });
        }

        private void CustomerLedger(string id, JObject body)
        {
            long cid = body.Value<long?>("customerId") ?? 0;
            var c = CustomerRepository.Get(cid);
            if (c == null) { Error(id, "not_found", "Müşteri PC'de bulunamadı"); return; }
            // The ledger call is given a limit of 200 entries.
            var entries = CustomerRepository.Ledger(cid, 200);
            Send("ack", new JObject
            {
                ["ref"] = id, ["ok"] = true, ["customer"] = CustomerJson(c),
                ["entries"] = new JArray(entries.Select(e => (JToken)new JObject
                {
                    ["id"] = e.Id, ["saleId"] = e.SaleId, ["kind"] = e.Kind,
                    ["amountKurus"] = e.AmountKurus, ["note"] = e.Note, ["createdAt"] = e.CreatedAt,
                })),
            });
        }

        private void CustomerEntry(string id, JObject body)
        {
            long cid = body.Value<long?>("customerId") ?? 0;
            long amount = body.Value<long?>("amountKurus") ?? 0;
            string note = (body.Value<string>("note") ?? "").Trim();
            var c = CustomerRepository.Get(cid);
            // The customer is checked before the amount, so an unknown customer reports not_found
            // even when the amount is also invalid.
            if (c == null) { Error(id, "not_found", "Müşteri PC'de bulunamadı"); return; }
            if (amount <= 0) { Error(id, "bad_request", "Tutar sıfırdan büyük olmalı"); return; }
            string kind = body.Value<string>("kind");
            // Only kind "debt" adds a debt. Any other or missing kind records a payment, which
            // counts as cash unless "cash" is false.
            if (kind == "debt") CustomerRepository.AddDebt(c.Id, amount, note);
            else CustomerRepository.AddPayment(c, amount, body.Value<bool?>("cash") ?? true, note);
            HubServer.Write($"{DeviceName}: {(kind == "debt" ? "borç eklendi" : "tahsilat")} — {c.Name} {Fmt.Tl(amount)}");
            Send("ack", new JObject { ["ref"] = id, ["ok"] = true, ["customer"] = CustomerJson(CustomerRepository.Get(c.Id) ?? c) });
        }

        /// <summary>
        /// Every error carries the request id as "ref". The id is null when the message could not
        /// be parsed.
        /// </summary>
        internal void Error(string id, string code, string message) =>
            Send("error", new JObject { ["ref"] = id, ["code"] = code, ["message"] = message });

        /// <summary>Serbest metin alanlarını sınırla; telefondan gelen veri güvenilmez sayılır.</summary>
        private static string Clean(string value)
        {
            // Example: "  Ali  " becomes "Ali", a whitespace-only value becomes null, and a
            // 75-character value keeps its first 60 characters.
            string v = value?.Trim();
            if (string.IsNullOrEmpty(v)) return null;
            return v.Length > 60 ? v.Substring(0, 60) : v;
        }
    }
}
