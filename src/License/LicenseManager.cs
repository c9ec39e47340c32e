/*
 * Holds the process-wide license state and decides whether the app may run. Evaluate reloads the
 * stored license from disk, verifies its signature and device fingerprint, and classifies it
 * against the local clock and the last known server time. ActivateAsync and HeartbeatAsync call
 * the server and, on success, pass the returned token to Accept, which verifies it, replaces
 * Current and Payload, saves to disk and raises Changed. HeartbeatAsync returns Missing until
 * Current has been set by Evaluate or a successful activation.
 */
using System;
using System.Threading.Tasks;

namespace Talrivo.Desktop.License {
    public static class LicenseManager {
        public static StoredLicense? Current { get; private set; }
        public static LicensePayload? Payload { get; private set; }

        /// <summary>Abonelik süresi dolmadıysa işlem yapılabilir.</summary>
        public static bool CanOperate {
            get {
                // Prefers the verified token's end time, falls back to the stored market profile,
                // and uses 0 when both are absent, which makes the property false. Example: end
                // 1,700,000,000 and now 1,700,000,001 gives false.
                long end = Payload != null
                    ? Payload.SubscriptionEnd
                    : Current?.Market?.SubscriptionEndsAt ?? 0;
                return end > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        /// <summary>Sunucu son heartbeat yanıtında yedek istediyse true olur.</summary>
        public static bool BackupRequested { get; private set; }
        internal static void ClearBackupRequest() { BackupRequested = false; }

        /// <summary>
        /// Ten minutes of tolerance for a local clock running behind the last server time.
        /// </summary>
        private const long ClockSkewSeconds = 10 * 60;

        public static event Action? Changed;

        /// <summary>
        /// Yerel imzayı doğrular ve 10 dk'lık saat toleransıyla son bilinen sunucu zamanına göre
        /// lisans durumunu döner.
        /// </summary>
        public static LicenseStatus Evaluate() {
            Current = LicenseStore.Load();
            Payload = LicenseToken.Verify(Current?.Token);

            // A token signed for another device counts as no license at all, the same as a missing
            // or unverifiable file.
            if (Current == null || Payload == null || Payload.Fingerprint != DeviceFingerprint.Value) {
                return LicenseStatus.Missing;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (now + ClockSkewSeconds < Current.LastServerTime) {
                return LicenseStatus.NeedsOnlineCheck; // Saat geri alınmış olabilir.
            }

            // Takes the later of the two times, so moving the clock back cannot extend the
            // license. Example: LastServerTime 10,000 and local 9,500 give 9,500 + 600, which is
            // not below 10,000, so the check above passes and trusted is 10,000.
            long trusted = Math.Max(now, Current.LastServerTime);

            // Checked before the token's own expiry, so an ended subscription reports Expired even
            // when the token has also lapsed.
            if (Payload.SubscriptionEnd <= trusted) {
                return LicenseStatus.Expired;
            }

            if (Payload.ExpiresAt <= trusted) {
                return LicenseStatus.NeedsOnlineCheck;
            }

            return LicenseStatus.Valid;
        }

        public static async Task<ApiResult> ActivateAsync(string code) {
            ApiResult result = await TalrivoApi.ActivateAsync(code).ConfigureAwait(false);

            if (result.Ok) {
                Accept(result);
            }

            return result;
        }

        public static async Task<LicenseStatus> HeartbeatAsync() {
            if (Current == null) {
                return LicenseStatus.Missing;
            }

            ApiResult result = await TalrivoApi.HeartbeatAsync(Current.Token).ConfigureAwait(false);

            if (result.Ok) {
                Accept(result);
                BackupRequested = result.BackupRequested;
                return LicenseStatus.Valid;
            }

            BackupRequested = false;

            if (result.Offline) {
                return Evaluate(); // Çevrimdışı: yerel sürenin sınırları geçerli.
            }

            // Any other error code, including a bare HTTP status string produced by SendAsync,
            // maps to Missing.
            switch (result.Error) {
                case "subscription_expired":
                    if (result.Market != null) {
                        Current.Market = result.Market;
                        Current.LastServerTime = result.ServerTime;
                        LicenseStore.Save(Current);
                        Changed?.Invoke();
                    }
                    return LicenseStatus.Expired;
                case "device_revoked":
                case "market_disabled":
                    LicenseStore.Clear();
                    return LicenseStatus.Revoked;
                default:
                    return LicenseStatus.Missing;
            }
        }

        /// <summary>Tema rengini yerel lisans kaydındaki market profiline yazar.</summary>
        public static bool SetThemeHex(string hex) {
            MarketProfile? m = Current?.Market;
            if (m == null) { return false; }
            m.ThemeHex = hex;
            LicenseStore.Save(Current!);
            return true;
        }

        private static void Accept(ApiResult result) {
            LicensePayload? payload = LicenseToken.Verify(result.Token);

            // An unverifiable token throws, and the exception reaches the caller of ActivateAsync
            // or HeartbeatAsync before any state changes.
            if (payload == null) {
                throw new InvalidOperationException("Sunucudan gelen lisans imzası doğrulanamadı.");
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A non-positive server time falls back to local now, and a response without a market
            // keeps the previous profile.
            Current = new StoredLicense {
                Token = result.Token!,
                LastServerTime = result.ServerTime > 0 ? result.ServerTime : now,
                LastHeartbeat = now,
                Market = result.Market ?? Current?.Market,
            };
            Payload = payload;

            LicenseStore.Save(Current);
            Changed?.Invoke();
        }
    }
}
