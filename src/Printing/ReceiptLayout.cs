/*
 * Builds receipt content as a list of lines and chooses which barcode or QR code is printed for a
 * sale. Static factories create ReceiptLine instances for rules, centered text and left/right
 * rows. ReceiptCodes.For reads the configured code kind from AppSettings and returns a
 * ReceiptCode, or null when there is nothing to print. Sale barcodes it produces can later be
 * recognised with IsSaleBarcode and turned back into an id with SaleIdOf.
 */
using System;
using System.Linq;
using Talrivo.Desktop.Data;

namespace Talrivo.Desktop.Printing
{
    /// <summary>Fişe basılan tek bir satır: metin, hizalama, yazı biçimi ya da ayraç çizgisi.</summary>
    public sealed class ReceiptLine
    {
        /// <summary>Satırın sağ sütunu; <see cref="Row"/> ile sol metnin karşısına yerleşir.</summary>
        public string Right { get; set; }

        public bool Bold { get; set; }
        public bool Large { get; set; }
        public bool Small { get; set; }

        /// <summary>Satır metin değil, <see cref="RuleStyle"/> biçiminde bir ayraç çizgisidir.</summary>
        public bool Rule { get; set; }
        /// <summary>
        /// Read only when Rule is true; the factories below set one of four style names.
        /// </summary>
        public string RuleStyle { get; set; } = "dash";

        public static ReceiptLine Dash() => new ReceiptLine { Rule = true, RuleStyle = "dash" };
        public static ReceiptLine Stars() => new ReceiptLine { Rule = true, RuleStyle = "stars" };
        public static ReceiptLine EqualsBar() => new ReceiptLine { Rule = true, RuleStyle = "equals" };
        public static ReceiptLine Double() => new ReceiptLine { Rule = true, RuleStyle = "double" };

        public string Left { get; set; } = "";
        /// <summary>
        /// Center sets this to "center"; Row keeps the left default and fills Right instead.
        /// </summary>
        public string Align { get; set; } = "left";

        public static ReceiptLine Center(string text, bool bold = false, bool small = false)
            => new ReceiptLine { Left = text, Align = "center", Bold = bold, Small = small };

        public static ReceiptLine Row(string left, string right, bool bold = false, bool small = false)
            => new ReceiptLine { Left = left, Right = right, Bold = bold, Small = small };
    }

    public static class ReceiptCodes
    {
        public const string None = "none", Sale = "sale", WhatsApp = "whatsapp", Link = "link";

        /// <summary>"980" + satış kimliğinin 9 basamağı + kontrol hanesi = 13 haneli EAN-13.</summary>
        public static string SaleBarcode(long saleId) { var d = "980" + Math.Max(0, saleId).ToString("D9"); return d + Ean.CheckDigit(d); }

        /// <summary>
        /// Checks length, prefix and check digit, so SaleIdOf can rely on positions 3 to 11 being
        /// digits.
        /// </summary>
        public static bool IsSaleBarcode(string code) => code.Length == 13 && code.StartsWith("980", StringComparison.Ordinal) && Ean.IsValid(code);
        /// <summary>
        /// Call only after IsSaleBarcode succeeds; other text makes Substring or long.Parse throw.
        /// </summary>
        public static long SaleIdOf(string code) => long.Parse(code.Substring(3, 9));

        /// <summary>Ayarlara göre fişe basılacak kod. <c>null</c>: bu satış için basılacak kod yok.</summary>
        public static ReceiptCode For(AppSettings s, SaleRecord sale)
        {
            // A blank caption falls back to a default text for Sale and WhatsApp, but stays empty
            // for Link.
            var caption = s.ReceiptCodeCaption.Trim();
            switch (s.ReceiptCode)
            {
                // Without a sale record there is no id to encode, so this case falls through to
                // default and returns null.
                case Sale when sale != null:
                    return new ReceiptCode { Payload = SaleBarcode(sale.Id), Caption = caption.Length > 0 ? caption : "İade ve değişimde bu barkodu gösterin" };
                case WhatsApp:
                    // Configured text takes priority over the shop phone when it is not blank; a
                    // null phone becomes an empty string, which WhatsAppNumber rejects.
                    var n = WhatsAppNumber((s.ReceiptCodeText.Trim().Length > 0 ? s.ReceiptCodeText : Services.Shop.Phone) ?? "");
                    return n == null ? null : new ReceiptCode { IsQr = true, Payload = "https://wa.me/" + n, Caption = caption.Length > 0 ? caption : "WhatsApp ile sipariş verin" };
                case Link when s.ReceiptCodeText.Trim().Length > 0:
                    return new ReceiptCode { IsQr = true, Payload = s.ReceiptCodeText.Trim(), Caption = caption };
                default:
                    return null;
            }
        }

        /// <summary>Telefon metnindeki rakamlar; baştaki "00" atılır, baştaki "0" ya da 10 haneli numara "90" ile
        /// tamamlanır. 11 haneden kısa kalan değer için <c>null</c>.</summary>
        public static string WhatsAppNumber(string text)
        {
            // Example: "0532 123 45 67" gives the digits 05321234567, and the leading 0 is
            // replaced to give 905321234567. "0090 532 123 45 67" loses its "00" and, at 12
            // digits, also ends as 905321234567.
            var digits = new string((text ?? "").Where(char.IsDigit).ToArray());
            if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits.Substring(2);
            if (digits.StartsWith("0", StringComparison.Ordinal)) digits = "90" + digits.Substring(1);
            else if (digits.Length == 10) digits = "90" + digits;
            return digits.Length >= 11 ? digits : null;
        }
    }
}
