/*
 * Client for the license server's HTTP API, which authenticates with the stored token in a Bearer
 * header. Activation and heartbeat go through SendAsync, which turns every HTTP answer or network
 * failure into an ApiResult that LicenseManager acts on. The product, theme and backup calls build
 * their own requests and reduce failure to null, false, an empty list or a message. The backup and
 * theme calls read LicenseManager.Current and return their failure value at once when it is null.
 * Network errors and timeouts are caught in each call, so an unreachable server never surfaces as
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Talrivo.Desktop.Services;
using Newtonsoft.Json.Linq;

namespace Talrivo.Desktop.License {
    public static class TalrivoApi {
        public const string BaseUrl = "https://pos-license.example/api/";

        /// <summary>
        /// Short-timeout client for small JSON calls. A request that runs past 15 seconds surfaces
        /// as TaskCanceledException, which every caller treats as an unreachable server.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(15),
        };

        /// <summary>Büyük gövde için ayrı hat — yedek yükleme 15 sn'ye sığmaz.</summary>
        private static readonly HttpClient BigHttp = new HttpClient {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromMinutes(5),
        };

        public static string AppVersion {
            get {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString(3) ?? "1.0.0";
            }
        }

        public static Task<ApiResult> ActivateAsync(string code) {
            // Sent without a token: the activation code plus this device's fingerprint, which
            // LicenseManager.Evaluate later compares with the fingerprint inside the issued token.
            ActivateRequest request = new ActivateRequest {
                Code = code,
                Fingerprint = DeviceFingerprint.Value,
                DeviceName = Environment.MachineName,
                Platform = "windows",
                AppVersion = AppVersion,
            };

            return SendAsync(HttpMethod.Post, "activate", token: null, Json.Write(request));
        }

        public static Task<ApiResult> HeartbeatAsync(string token) {
            HeartbeatRequest request = new HeartbeatRequest { AppVersion = AppVersion };
            return SendAsync(HttpMethod.Post, "heartbeat", token, Json.Write(request));
        }

        /// <summary>Barkoda göre sunucudan ürün adı (ve varsa fiyat) önerisi alır.</summary>
        public static async Task<Suggestion?> ProductSuggestionAsync(string barcode) {
            try {
                // The barcode is trimmed and URL-escaped into the path, so " 8690001 " requests
                // product/8690001, and a character such as / cannot change the route.
                using var request = new HttpRequestMessage(HttpMethod.Get, $"product/{Uri.EscapeDataString(barcode.Trim())}");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The token is optional here: without a license the request is still sent, just
                // unauthenticated.
                string? token = LicenseManager.Current?.Token;

                if (token != null) {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode) {
                    return null;
                }

                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var obj = JObject.Parse(text);

                // Anything but an explicit true, including a missing field, means no suggestion,
                // and so does a blank name below.
                if (obj.Value<bool?>("found") != true) {
                    return null;
                }

                string? name = obj.Value<string>("name")?.Trim();

                if (string.IsNullOrEmpty(name)) {
                    return null;
                }

                // The price stays null when the response has no priceKurus.
                return new Suggestion { Name = name, PriceKurus = obj.Value<long?>("priceKurus") };
            } catch (Exception exception) when (
                exception is HttpRequestException ||
                exception is TaskCanceledException ||
                exception is Newtonsoft.Json.JsonException) {
                return null;
            }
        }

        /// <summary>Yedeği buluta gönderir.</summary>
        public static async Task<(bool Ok, string Message)> UploadBackupAsync(byte[] file, string sha256, string kind = "manual", string? meta = null) {
            string? token = LicenseManager.Current?.Token;

            if (token == null) {
                return (false, "Lisans bulunamadı.");
            }

            try {
                // Disposing the form also disposes the byte content added to it.
                using var form = new MultipartFormDataContent();
                var content = new ByteArrayContent(file);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The file name carries the local time stamp, e.g. talrivo-20240131-142500.kbak;
                // the server receives the checksum separately in the "sha256" field.
                form.Add(content, "file", $"talrivo-{DateTime.Now:yyyyMMdd-HHmmss}.kbak");
                form.Add(new StringContent(sha256), "sha256");
                form.Add(new StringContent(AppVersion), "appVersion");
                form.Add(new StringContent(kind), "kind");

                // The meta field is left out entirely, not sent empty, when meta is null or empty.
                if (!string.IsNullOrEmpty(meta)) {
                    form.Add(new StringContent(meta!), "meta");
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, "backup");
                request.Content = form;
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using HttpResponseMessage response = await BigHttp.SendAsync(request).ConfigureAwait(false);
                // The body is read before the status is checked, so a failure can carry the
                // server's own message.
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode) {
                    return (true, "Yedek buluta yüklendi.");
                }

                // Falls back to the numeric status, for example "Sunucu yanıtı: 413", when the
                // body has no message field or is not JSON.
                string? message = TryMessage(text);
                return (false, message ?? $"Sunucu yanıtı: {(int)response.StatusCode}");
            } catch (Exception exception) when (
                exception is HttpRequestException || exception is TaskCanceledException) {
                return (false, "Sunucuya ulaşılamadı.");
            }
        }

        /// <summary>
        /// Returns the top-level message string, or null when the body is not a JSON object or has
        /// no such field.
        /// </summary>
        private static string? TryMessage(string text) {
            try {
                return JObject.Parse(text).Value<string>("message");
            } catch (Newtonsoft.Json.JsonException) {
                return null;
            }
        }

        /// <summary>Market profilinin tema rengini sunucuda günceller.</summary>
        public static async Task<bool> UpdateThemeAsync(string themeHex) {
            // Changes only the server copy, while LicenseManager.SetThemeHex writes the local
            // profile. The result only says whether the server answered with a success status.
            string? token = LicenseManager.Current?.Token;
            if (token == null) {
                return false;
            }

            try {
                using var request = new HttpRequestMessage(HttpMethod.Patch, "market-profile");
                request.Content = new StringContent(Json.Write(new ThemeRequest { ThemeHex = themeHex }), Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            } catch (Exception exception) when (
                exception is HttpRequestException || exception is TaskCanceledException) {
                return false;
            }
        }

        /// <summary>Bulutta duran yedekler: (id, boyut bayt, unix saniye, cihaz adı).</summary>
        public static async Task<List<(long Id, long Size, long CreatedAt, string DeviceName)>> ListBackupsAsync() {
            var list = new List<(long, long, long, string)>();
            string? token = LicenseManager.Current?.Token;
            if (token == null) {
                return list;
            }

            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, "backup");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) { return list; }

                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var obj = JObject.Parse(text);
                // A response without a backups array yields an empty list, not an error.
                foreach (JToken b in obj["backups"] as JArray ?? new JArray()) {
                    // Entries with no platform are kept, and only those naming a different
                    // platform are skipped.
                    if (b.Value<string>("platform") != null && b.Value<string>("platform") != "windows") { continue; }
                    // A missing device name becomes an empty string.
                    list.Add((
                        b.Value<long>("id"),
                        b.Value<long>("size"),
                        b.Value<long>("createdAt"),
                        b.Value<string>("deviceName") ?? ""
                    ));
                }
            } catch (Exception exception) when (
                exception is HttpRequestException ||
                exception is TaskCanceledException ||
                exception is Newtonsoft.Json.JsonException) {
                // Boş liste = "bulutta yedek yok"; çökmeye sebep olma.
            }

            return list;
        }

        /// <summary>Yedeği indirir; başarısızsa null döner.</summary>
        public static async Task<byte[]?> DownloadBackupAsync(long id) {
            string? token = LicenseManager.Current?.Token;
            if (token == null) { return null; }

            try {
                // Uses the five-minute client because backup files can be large, sends no Accept
                // header, and reads the body as raw bytes.
                using var request = new HttpRequestMessage(HttpMethod.Get, $"backup/{id}/download");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using HttpResponseMessage response = await BigHttp.SendAsync(request).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                    : null;
            } catch (Exception exception) when (
                exception is HttpRequestException || exception is TaskCanceledException) {
                return null;
            }
        }

        /// <summary>
        /// Single path for activation and heartbeat. Only network failures and timeouts produce
        /// Offline, and any HTTP answer, even a 500, gives a non-offline result, which lets
        /// HeartbeatAsync tell an unreachable server from a rejection.
        /// </summary>
        private static async Task<ApiResult> SendAsync(HttpMethod method, string path, string? token, string? body) {
            try {
                using var request = new HttpRequestMessage(method, path);

                if (body != null) {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (token != null) {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is parsed whatever the status, since the failure branch also reads
                // error, message, market and server time from it.
                LicenseResponse? payload = Json.Parse<LicenseResponse>(text);

                // Success needs both a success status and a token, so a 200 without a token falls
                // through to the failure result.
                if (response.IsSuccessStatusCode && payload?.Token != null) {
                    return new ApiResult {
                        Ok = true,
                        Token = payload.Token,
                        ServerTime = payload.ServerTime,
                        Market = payload.Market,
                        Message = "Bağlandı",
                        BackupRequested = payload.BackupRequested,
                    };
                }

                // Without a parsed error code, the status becomes the code. For example, a 403
                // whose body has no error field gives Error "403", which HeartbeatAsync maps to
                // Missing. ServerTime is 0 when nothing was parsed.
                return new ApiResult {
                    Error = payload?.Error ?? ((int)response.StatusCode).ToString(),
                    Message = payload?.Message ?? $"Sunucu yanıtı: {(int)response.StatusCode}",
                    Market = payload?.Market,
                    ServerTime = payload?.ServerTime ?? 0,
                };
            } catch (Exception exception) when (
                exception is HttpRequestException ||
                exception is TaskCanceledException) {
                // Offline results carry no token, market or server time, so HeartbeatAsync
                // re-evaluates from disk instead.
                return new ApiResult {
                    Offline = true,
                    Error = "offline",
                    Message = "Sunucuya ulaşılamadı. İnternet bağlantısını kontrol edin.",
                };
            }
        }
    }
}
