/*
 * Turns Payload into a dot matrix for one receipt print width using ZXing. IsQr selects a QR code
 * with UTF-8 text and M error correction; otherwise an EAN-13 is encoded. Both have no quiet
 * margin, are enlarged by a whole-number scale and are centred within rowDots columns. Caption is
 * not used here.
 */
using System;
using System.Collections.Generic;

namespace Talrivo.Desktop.Printing
{
    /// <summary>Fişe basılan barkod ya da karekod.</summary>
    public sealed class ReceiptCode
    {
        /// <summary>Koda yazılacak içerik.</summary>
        public string Payload { get; set; } = "";

        public string Caption { get; set; } = "";

        /// <summary>true = karekod, false = 1D barkod.</summary>
        public bool IsQr { get; set; }

        /// <summary>Kodu satır genişliğine ortalanmış bir nokta matrisi olarak çizer.</summary>
        public bool[,] Dots(int rowDots)
        {
            var writer = new ZXing.MultiFormatWriter();
            var hints = new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.MARGIN] = 0 };
            if (IsQr)
            {
                hints[ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8";
                hints[ZXing.EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
            }
            var matrix = writer.encode(Payload, IsQr ? ZXing.BarcodeFormat.QR_CODE : ZXing.BarcodeFormat.EAN_13, 0, 0, hints);
            // For a 25-module QR code on 384 dots, 384/2/25 = 7. For a 95-module EAN-13,
            // 384×8/10/95 = 3. The scale is at least 2 even when the code is too wide, and the
            // column loop then cuts it at rowDots.
            var scale = IsQr
                ? Math.Max(2, Math.Min(8, rowDots / 2 / matrix.Width))
                : Math.Max(2, Math.Min(4, rowDots * 8 / 10 / matrix.Width));
            var renderedWidth = matrix.Width * scale;
            // The barcode is always 72 dots tall, and every image row copies matrix row 0.
            var imageHeight = IsQr ? matrix.Height * scale : 72;
            var result = new bool[imageHeight, rowDots];
            // With 384 dots and a 285-dot barcode, left is (384−285)/2 = 49.
            var left = Math.Max(0, (rowDots - renderedWidth) / 2);
            for (int row = 0; row < imageHeight; row++)
            {
                var matrixRow = IsQr ? row / scale : 0;
                for (int column = 0; column < renderedWidth && left + column < rowDots; column++)
                {
                    // The ZXing matrix index is [x, y]; column/scale maps a dot back to its
                    // module.
                    result[row, left + column] = matrix[column / scale, matrixRow];
                }
            }
            return result;
        }
    }
}
