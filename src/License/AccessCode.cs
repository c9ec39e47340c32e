using System.Linq;

namespace Talrivo.Desktop.License {
    /// <summary>Erişim kodu: 12 harf/rakam, XXXX-XXXX-XXXX biçiminde gösterilir.</summary>
    public static class AccessCode {
        public static bool IsValid(string code) {
            string raw = code.Replace("-", "");
            return raw.Length == 12 && raw.All(char.IsLetterOrDigit);
        }
    }
}
