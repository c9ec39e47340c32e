/*
 * Builds one ZPL text job with a ^XA...^XZ block per label, converting each template field from mm
 * to printer dots at the given DPI. A 180-degree turn uses the print-orientation command. For 90
 * and 270, width and length are swapped, each field origin is recomputed, and an orientation
 * letter is passed to the font and barcode commands. Domestic-mark fields are rasterised into ^GFA
 * hex, barcodes become ^BE or ^BC, and other fields become ^FB text blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;

namespace Talrivo.Desktop.Printing
{
    /// <summary>
    /// Zebra uyumlu termal yazıcıların dili. Metin ZPL'nin yerleşik fontu, barkodlar
    /// EAN-13 (^BE) ya da Code128 (^BC) ile basılır. Metin ^CI28 ile UTF-8 olarak gönderilir.
    /// </summary>
    public static class Zpl
    {
        /// <summary>Etiketlerin ZPL komutlarını verilen çözünürlük ve döndürme açısıyla üretir.</summary>
        public static string Build(List<LabelItem> labels, LabelTemplate template, int dpi, int rotation = 0)
        {
            double dotsPerMm = dpi / 25.4;
            // Converts mm to dots: at 203 dpi, about 7.99 dots per mm, so 10 mm becomes 80.
            int D(double mm) => (int)Math.Round(mm * dotsPerMm);

            bool rotated = rotation == 90 || rotation == 270;
            int pw = D(rotated ? template.HeightMm : template.WidthMm);  // ^PW = baskı genişliği
            int ll = D(rotated ? template.WidthMm : template.HeightMm);  // ^LL = etiket uzunluğu
            // 180 keeps 'N' here, because ^POI already flips the whole label.
            char orientation = rotation == 90 ? 'R' : rotation == 270 ? 'B' : 'N';

            var sb = new StringBuilder();
            foreach (var label in labels)
            {
                sb.Append("^XA^CI28").Append(rotation == 180 ? "^POI" : "^PON").Append("^PW").Append(pw).Append("^LL").Append(ll).Append('\n');
                foreach (var f in template.Fields)
                {
                    // Width and height are floored at 1 dot, so the module and line divisions
                    // below never divide by zero.
                    int x = D(f.X), y = D(f.Y), w = Math.Max(1, D(f.W)), h = Math.Max(1, D(f.H));
                    // At 90 degrees, with pw 240, a field at x 40, y 20, w 100, h 30 lands at
                    // (190, 40); at 180, the coordinates stay as they are because ^POI flips
                    // everything.
                    var (px, py) = rotation switch      /* alanın döndürülmüş etiketteki konumu */
                    {
                        90 => (pw - (y + h), x),
                        270 => (y, ll - (x + w)),
                        _ => (x, y)
                    };
                    if (f.Kind == FieldKinds.Domestic)
                    {
                        // The mark is printed only on labels flagged Domestic.
                        if (!label.Domestic) continue;
                        sb.Append(string.Format("^FO{0},{1}", px, py)).Append(DomesticGraphic(f, dotsPerMm, rotation)).Append("^FS\n");
                        continue;
                    }
                    if (f.Kind == FieldKinds.Barcode)
                    {
                        string code = label.Barcode;
                        // An empty barcode skips the field. For EAN-13, only the first 12
                        // characters are sent.
                        if (code.Length == 0) continue;
                        if (BarcodeImages.PickFormat(code) == ZXing.BarcodeFormat.EAN_13)
                        {
                            // Integer module width: a field 200 dots wide gives 2.
                            int moduleWidth = Math.Max(1, w / 95); // EAN-13: 95 modül
                            sb.Append(string.Format("^FO{0},{1}^BY{2}^BE{3},{4},N,N^FD{5}^FS\n", px, py, moduleWidth, orientation, h, code.Substring(0, 12)));
                        }
                        else
                        {
                            // Estimates 11 modules per character plus 35 for start, check and
                            // stop: 10 characters need 145 modules, so 400 dots give a width of 2.
                            int moduleWidth = Math.Max(1, w / (11 * code.Length + 35));
                            sb.Append(string.Format("^FO{0},{1}^BY{2}^BC{3},{4},N,N,N^FD{5}^FS\n",
                                px, py, moduleWidth, orientation, h, Escape(code)));
                        }
                        continue;
                    }
                    string text = LabelRenderer.FieldText(f, label);
                    if (text.Length == 0) continue;
                    // Points to dots: 10 pt at 203 dpi gives 28 dots, and never less than 10.
                    int fontDots = Math.Max(10, (int)Math.Round(f.FontSize * dpi / 72.0));
                    // Line count fits the field height: h 60 with 28-dot text allows 2 lines.
                    int maxLines = Math.Max(1, h / fontDots);
                    string align = f.Align == "center" ? "C" : f.Align == "right" ? "R" : "L";
                    // An inverted field draws a box as thick as its height, which fills it; ^FR
                    // then prints the text reversed over it.
                    if (f.Invert)
                        sb.Append(string.Format("^FO{0},{1}^GB{2},{3},{4},B,0^FS\n", px, py, w, h, h)); /* ters alan: koyu dikdörtgen */
                    sb.Append(string.Format("^FO{0},{1}^A0{2},{3},{4}^FB{5},{6},0,{7},0",
                        px, py, orientation, fontDots, fontDots, w, maxLines, align));
                    if (f.Invert) sb.Append("^FR");
                    sb.Append("^FD" + Escape(text) + "^FS\n");
                }
                sb.Append("^XZ\n");
            }
            return sb.ToString();
        }

        /// <summary>^ ve ~ ZPL komut karakterleri olduğu için alan verisinde boşluğa çevrilir.</summary>
        private static string Escape(string text)
        {
            return text.Replace('^', ' ').Replace('~', ' ');
        }

        /// <summary>
        /// Yerli üretim işaretini bitmap olarak çizer ve ^GFA grafik komutuna çevirir;
        /// etiket 90/270 derece döndürülmüşse bitmap de döndürülür.
        /// </summary>
        private static string DomesticGraphic(LabelField f, double dotsPerMm, int rotation)
        {
            // The bitmap has at least 8 dots per side and matches the field size in dots.
            int widthDots = Math.Max(8, (int)Math.Round(f.W * dotsPerMm));
            int heightDots = Math.Max(8, (int)Math.Round(f.H * dotsPerMm));
            using var bmp = new Bitmap(widthDots, heightDots);
            // Setting DPI to the printer's resolution makes millimetre drawing land on the same
            // dot grid.
            bmp.SetResolution((float)(dotsPerMm * 25.4), (float)(dotsPerMm * 25.4));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(f.Invert ? Color.Black : Color.White);
                g.PageUnit = GraphicsUnit.Millimeter;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                LabelRenderer.DrawDomestic(g, new RectangleF(0, 0, (float)f.W, (float)f.H), f.Invert);
            }
            var dark = new bool[heightDots, widthDots];
            for (int y = 0; y < heightDots; y++)
                for (int x = 0; x < widthDots; x++)
                {
                    var px = bmp.GetPixel(x, y);
                    // Weighted luminance below 128 counts as a printed dot.
                    dark[y, x] = px.R * 0.299 + px.G * 0.587 + px.B * 0.114 < 128;
                }
            if (rotation == 90 || rotation == 270)
            {
                var turned = new bool[widthDots, heightDots];
                for (int y = 0; y < heightDots; y++)
                    for (int x = 0; x < widthDots; x++)
                        if (dark[y, x])
                        {
                            // The arrays are [row, column]; at 90, pixel (x, y) moves to row x,
                            // column heightDots-1-y, a clockwise turn.
                            if (rotation == 90) turned[x, heightDots - 1 - y] = true;
                            else turned[widthDots - 1 - x, y] = true;
                        }
                dark = turned;
            }
            int rows = dark.GetLength(0), columns = dark.GetLength(1);
            // Each row is padded to whole bytes: 50 columns take 7 bytes, with the last 6 bits
            // left zero.
            int rowBytes = (columns + 7) / 8;
            var hexBuilder = new StringBuilder(rowBytes * rows * 2);
            for (int y = 0; y < rows; y++) /* her bayt 8 piksel, en yüksek bit önce, 1 = koyu */
                for (int b = 0; b < rowBytes; b++)
                {
                    int value = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        int x = b * 8 + k;
                        if (x < columns && dark[y, x]) value |= 0x80 >> k;
                    }
                    hexBuilder.Append(value.ToString("X2"));
                }
            int total = rowBytes * rows;
            // ^GFA takes the total byte count twice, then bytes per row, then the ASCII hex data.
            return string.Format("^GFA,{0},{1},{2},{3}", total, total, rowBytes, hexBuilder);
        }
    }
}
