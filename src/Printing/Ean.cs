using System.Linq;

namespace Talrivo.Desktop.Printing
{
    /// <summary>EAN/GTIN kontrol hanesi.</summary>
    public static class Ean
    {
        /// <summary>
        /// Weights run 3, 1, 3… from the rightmost data digit; the check digit tops the sum up to
        /// a multiple of ten. "869000000001" gives '2'.
        /// </summary>
        public static char CheckDigit(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[digits.Length - 1 - i] - '0';
                sum += i % 2 == 0 ? d * 3 : d;
            }
            return (char)('0' + (10 - sum % 10) % 10);
        }

        /// <summary>Thirteen digits whose last one is the check digit of the first twelve.</summary>
        public static bool IsValid(string code)
        {
            return code.Length == 13 && code.All(c => c >= '0' && c <= '9')
                && CheckDigit(code.Substring(0, 12)) == code[12];
        }
    }
}
