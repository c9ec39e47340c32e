/*
 * Holds all application settings as one object, stored as JSON under the key 'app' in the settings
 * table. Current loads the object once, caches it in a static field and returns that same instance
 * to every later caller. Load falls back to defaults when the row is missing, empty or not valid
 * JSON. Save writes the whole object back and then raises Saved. Copy makes a detached instance,
 * so edits to it are not seen through Current.
 */
using System;
using Newtonsoft.Json;

namespace Talrivo.Desktop.Data
{
    /// <summary>
    /// Uygulama ayarları. SQLite key/value'da JSON. Tek nesne; her pencere aynı örneği paylaşır.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Raised after each Save whose write returns normally, including the one-time migration
        /// save inside Current.
        /// </summary>
        public static event Action Saved;

        /// <summary>
        /// Stays null until the first read of Current; if Load throws, it stays null and the next
        /// read tries again.
        /// </summary>
        private static AppSettings _current;
        public static AppSettings Current
        {
            get
            {
                if (_current != null) return _current;
                _current = Load();
                // ESC/POS raster varsayılanı sonradan açıldı; eski kayıtlar bir kez güncellenir.
                if (_current.ReceiptPrintRevision < 1)
                {
                    // A stored record that lacks ReceiptPrintRevision deserializes it as int
                    // default 0, and so does a fresh default object, so both get raster turned on
                    // and are written back once.
                    _current.EscPosRaster = true;
                    _current.ReceiptPrintRevision = 1;
                    // The catch also swallows exceptions thrown by Saved handlers; either way
                    // Current returns the migrated in-memory values.
                    try { _current.Save(); } catch { /* migration will retry on the next save */ }
                }
                return _current;
            }
        }

        // ---------- Fiş ----------
        public string ReceiptMode { get; set; } = "windows";
        public int ReceiptPaperMm { get; set; } = 80;
        public bool ReceiptAutoPrint { get; set; } = true;
        public string ReceiptPrinter { get; set; }
        public string ReceiptHeader { get; set; } = "";
        public string ReceiptFooter { get; set; } = "Bizi tercih ettiğiniz için\nTeşekkürler";
        public bool EscPosRaster { get; set; } = true;
        public int EscPosCodePage { get; set; } = 857;        // PC857 Türkçe
        public int EscPosCodePageCommand { get; set; } = 13;  // ESC 't' n
        public bool EscPosAsciiOnly { get; set; }
        /// <summary>
        /// Migration marker checked in Current; any value of 1 or more skips the raster migration.
        /// </summary>
        public int ReceiptPrintRevision { get; set; }
        public bool CashDrawerKick { get; set; }
        public bool ReceiptShowVat { get; set; } = true;
        public bool ReceiptShowLogo { get; set; } = true;
        public string ReceiptLogoPath { get; set; } = "";
        public string ReceiptCode { get; set; } = "sale";
        public string ReceiptCodeText { get; set; } = "";
        public string ReceiptCodeCaption { get; set; } = "";

        // ---------- İşletme (fiş başlığı) ----------
        public string ShopName { get; set; } = "";
        public string ShopAddress { get; set; } = "";
        public string ShopPhone { get; set; } = "";
        public string ShopTaxOffice { get; set; } = "";
        public string ShopTaxNo { get; set; } = "";

        // ---------- Etiket ----------
        public string LabelMode { get; set; } = "windows";
        public int LabelDpi { get; set; } = 203;
        public string LabelNote { get; set; } = "KDV DAHİL";
        public string LabelPrinter { get; set; }
        public long? DefaultLabelTemplateId { get; set; }
        public int LabelRotation { get; set; }
        public int LabelLayoutRevision { get; set; }

        // ---------- Etiket sayfası ızgarası ----------
        public int GridColumns { get; set; } = 3;
        public int GridRows { get; set; } = 8;
        public double GridMarginTopMm { get; set; } = 13;
        public double GridMarginLeftMm { get; set; } = 7;
        public double GridGapXmm { get; set; } = 2.5;
        /// <summary>
        /// Satırlar arası dikey boşluk (mm).
        /// </summary>
        public double GridGapYmm { get; set; } = 0;
        public double GridCellWidthMm { get; set; } = 63.5;
        public double GridCellHeightMm { get; set; } = 33.9;

        // ---------- Teraziden gelen etiket ----------
        public bool WeightBarcodes { get; set; } = true;
        /// <summary>
        /// Kept as a single comma-separated string in the JSON.
        /// </summary>
        public string WeightPrefixes { get; set; } = "27,28,29";

        // ---------- Tarama ----------
        public int ScanRepeatMs { get; set; } = 1500;

        // ---------- Telefon eşleme ----------
        public int HubPort { get; set; } = 8741;
        public bool HubBluetooth { get; set; } = true;

        // ---------- Yedek ----------
        public bool BackupAuto { get; set; }
        public long LastCloudBackupAt { get; set; }

        // ---------- Arayüz ----------
        public bool SoundsEnabled { get; set; } = true;
        public string ThemeHex { get; set; } = "";
        public bool QuickMenuVisible { get; set; } = true;

        // ---------- Güncelleme ----------
        public int UpdateSnoozedBuild { get; set; }
        public long UpdateSnoozedUntil { get; set; }

        // ---------- Düzen ----------
        public bool NavCollapsed { get; set; }
        public bool ShellMaximized { get; set; } = true;

        /// <summary>
        /// The JSON round trip copies every serialized instance property into a new object; the
        /// static Saved event and _current are not part of it.
        /// </summary>
        public AppSettings Copy()
        {
            return JsonConvert.DeserializeObject<AppSettings>(JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Opens its own connection for each call. The upsert creates the 'app' row on the first
        /// save and replaces its value afterwards. If Exec throws, Saved is not raised.
        /// </summary>
        public void Save()
        {
            using var connection = Db.Open();
            Db.Exec(connection,
                "INSERT INTO settings (key, value) VALUES ('app', $v) ON CONFLICT(key) DO UPDATE SET value = $v",
                ("$v", JsonConvert.SerializeObject(this)));
            Saved?.Invoke();
        }

        /// <summary>
        /// Only JsonException is caught, so a database error, such as a missing settings table
        /// before Db.Initialize, reaches the caller of Current.
        /// </summary>
        private static AppSettings Load()
        {
            try
            {
                using var connection = Db.Open();
                using var command = Db.Command(connection, "SELECT value FROM settings WHERE key = 'app'");
                // A missing row makes ExecuteScalar return null, which fails the string pattern;
                // an empty stored string also falls through to defaults.
                if (command.ExecuteScalar() is string json && !string.IsNullOrEmpty(json))
                {
                    // The JSON text "null" deserializes to null, hence the fallback.
                    return JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
                }
                return new AppSettings();
            }
            catch (JsonException)
            {
                return new AppSettings();
            }
        }
    }
}
