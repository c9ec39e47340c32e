namespace Talrivo.Desktop.License {
    public enum LicenseStatus {
        Valid,
        Missing,
        Expired,
        Revoked,
        NeedsOnlineCheck,
        SeatMismatch,
    }

    /// <summary>İmzalı lisans anahtarının ilk parçası: kime, hangi cihaza, ne zamana kadar.</summary>
    public sealed class LicensePayload {
        public string Issuer { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        /// <summary>Unix saniye.</summary>
        public long SubscriptionEnd { get; set; }
        /// <summary>Unix saniye; anahtarın çevrimdışı geçerli kaldığı son an.</summary>
        public long ExpiresAt { get; set; }
        public string? MarketName { get; set; }
        public string? Plan { get; set; }
    }

    /// <summary>Merkezdeki market profili; lisans kaydıyla birlikte diskte tutulur.</summary>
    public sealed class MarketProfile {
        public string? Name { get; set; }
        public string? LogoUrl { get; set; }
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? ReceiptFooter { get; set; }
        public string? ThemeHex { get; set; }
        public string? Plan { get; set; }
        /// <summary>Unix saniye.</summary>
        public long SubscriptionEndsAt { get; set; }
    }

    public sealed class ApiResult {
        public bool Ok { get; set; }
        public bool Offline { get; set; }
        public string? Token { get; set; }
        public long ServerTime { get; set; }
        public MarketProfile? Market { get; set; }
        public string Message { get; set; } = "";
        public string? Error { get; set; }
        public bool BackupRequested { get; set; }
    }

    /// <summary>activate ve heartbeat yanıtlarının gövdesi; hata yanıtları da aynı biçimdedir.</summary>
    public sealed class LicenseResponse {
        public string? Token { get; set; }
        public long ServerTime { get; set; }
        public MarketProfile? Market { get; set; }
        public bool BackupRequested { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    public sealed class ActivateRequest {
        public string Code { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string Platform { get; set; } = "";
        public string AppVersion { get; set; } = "";
    }

    public sealed class HeartbeatRequest {
        public string AppVersion { get; set; } = "";
    }

    public sealed class ThemeRequest {
        public string ThemeHex { get; set; } = "";
    }
}
