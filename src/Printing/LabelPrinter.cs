/*
 * Turns a list of label items into printed output in one of three forms: raw ZPL sent straight to
 * the printer, one sticker per page through a PrintDocument, or a grid of labels on A4 paper.
 * Print, Preview and Export each first repeat items by their copy count and then choose a mode. In
 * Print and Preview, "a4" falls back to sticker pages when the driver will not take A4. Both
 * PrintDocument builders keep a page index in their closure that BeginPrint resets. A4 capability
 * is cached per printer name in a dictionary guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using Talrivo.Desktop.Data;

namespace Talrivo.Desktop.Printing
{
    public static class LabelPrinter
    {
        /// <summary>
        /// GDI call that DriverPage uses to read the driver's resolution and physical paper size
        /// from a device context.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);
        /// <summary>
        /// GetDeviceCaps indexes: horizontal and vertical dots per inch, then physical page width
        /// and height in device pixels.
        /// </summary>
        private const int LogPixelsX = 88;
        private const int LogPixelsY = 90;
        private const int PhysicalWidth = 110;
        private const int PhysicalHeight = 111;

        /// <summary>Yazıcı adına göre A4 basabilme sonucu.</summary>
        private static readonly Dictionary<string, bool> A4Support = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Etiketleri ayarlı etiket yazıcısına basar ve basılan etiket sayısını döndürür.</summary>
        public static int Print(IReadOnlyList<LabelItem> items, LabelTemplate template, string mode = null)
        {
            // The licence gate comes before any settings or printer access, so a blocked call
            // throws PrintFailure without touching the printer.
            if (!Talrivo.Desktop.License.LicenseManager.CanOperate)
                throw new PrintFailure("Abonelik süresi dolmuş. Etiket basılamaz.");
            var s = AppSettings.Current;
            var printer = s.LabelPrinter;
            if (string.IsNullOrWhiteSpace(printer))
                throw new PrintFailure("Etiket yazıcısı seçilmedi. Yazıcılar ekranından seçin.");

            // If every item has zero copies, this returns 0 without contacting the printer.
            var labels = Expand(items);
            if (labels.Count == 0) return 0;

            // EffectiveMode may turn "a4" into "windows", which lands in the default branch; any
            // unknown or null mode also prints stickers.
            switch (EffectiveMode(mode, printer))
            {
                case "zpl":
                    // The whole job is built as one string using the settings' DPI and the current
                    // rotation, then encoded as UTF-8 to match the ^CI28 that Zpl emits.
                    RawPrinter.Send(printer,
                        System.Text.Encoding.UTF8.GetBytes(Zpl.Build(labels, template, s.LabelDpi, Rotation)),
                        "Talrivo etiket");
                    break;
                case "a4":
                    Run(BuildA4(labels, template, printer), preview: false);
                    break;
                default:
                    Run(BuildStickers(labels, template, printer, Rotation), preview: false);
                    break;
            }
            // The count is of expanded labels, so an item with Copies 3 adds three.
            return labels.Count;
        }

        // -- döndürme ----------------------------------------------------------

        /// <summary>Ayarlardaki etiket döndürme açısı (0, 90, 180 veya 270).</summary>
        public static int Rotation => NormalizeRotation(AppSettings.Current.LabelRotation);

        /// <summary>
        /// Yazıcı sürücüsü A4 sayfa kabul ediyor mu. Sonuç yazıcı adına göre saklanır;
        /// sayfa okunamazsa A4 basılabilir sayılır.
        /// </summary>
        public static bool CanPrintA4(string printer)
        {
            // A blank name counts as A4-capable without querying a driver, and nothing is cached
            // for it.
            if (string.IsNullOrWhiteSpace(printer)) return true;
            // The lock covers only dictionary access, not the slow driver query, so two callers
            // may probe the same printer at once and the later write wins.
            lock (A4Support)
            {
                if (A4Support.TryGetValue(printer, out var known)) return known;
            }
            var page = DriverPage(printer, 210, 297);
            // Probes a 210x297 mm page: a roll driver that clamps width to, say, 100 mm reports
            // under 150 and gets false. An unreadable driver (null) counts as capable.
            bool supported = !page.HasValue || page.Value.W >= 150;
            lock (A4Support)
            {
                A4Support[printer] = supported;
            }
            return supported;
        }

        /// <summary>İstenen baskı modu; A4 basamayan yazıcıda "windows" olur.</summary>
        public static string EffectiveMode(string mode, string printer)
        {
            string m = mode ?? AppSettings.Current.LabelMode;
            // Only "a4" is ever changed; every other mode string passes through as given.
            if (m == "a4" && !CanPrintA4(printer)) return "windows";
            return m;
        }

        /// <summary>Açıyı 0, 90, 180 veya 270 dereceye indirger; diğer değerler 0 olur.</summary>
        public static int NormalizeRotation(int degrees)
        {
            // Brings negative and large angles into 0..359: -90 gives 270, 450 gives 90, while 45
            // falls to the default and becomes 0.
            int r = ((degrees % 360) + 360) % 360;
            switch (r)
            {
                case 90: return 90;
                case 180: return 180;
                case 270: return 270;
                default: return 0;
            }
        }

        /// <summary>Döndürmeden sonraki sayfa boyutu (mm).</summary>
        public static (double W, double H) PageSize(LabelTemplate template, int rotation)
        {
            // Quarter turns swap the sides: a 50x30 mm template at 90 degrees gives a page 30 wide
            // and 50 high.
            bool rotated = rotation == 90 || rotation == 270;
            return (rotated ? template.HeightMm : template.WidthMm,
                    rotated ? template.WidthMm : template.HeightMm);
        }

        /// <summary>Çizimi sayfa içinde verilen açıyla döndürür.</summary>
        public static void ApplyRotation(Graphics g, int rotation, double pageW, double pageH)
        {
            // Translate and rotate are prepended, so a template point is rotated first and then
            // shifted. At 90, (x, y) ends up at (pageW - y, x): with a 50x30 template on a 30x50
            // page, the corner (50, 30) lands at (0, 50). Any other angle leaves the transform
            // unchanged.
            switch (rotation)
            {
                case 90:
                    g.TranslateTransform((float)pageW, 0);
                    g.RotateTransform(90);
                    break;
                case 180:
                    g.TranslateTransform((float)pageW, (float)pageH);
                    g.RotateTransform(180);
                    break;
                case 270:
                    g.TranslateTransform(0, (float)pageH);
                    g.RotateTransform(270);
                    break;
            }
        }

        /// <summary>Sürücünün verilen kâğıt için bildirdiği fiziksel sayfa boyutu (mm); okunamazsa null.</summary>
        public static (double W, double H)? DriverPage(string printer, double widthMm, double heightMm)
        {
            // Any exception, an invalid printer name or a zero resolution yields null, which
            // callers read as unknown.
            try
            {
                var ps = new PrinterSettings { PrinterName = printer };
                if (!ps.IsValid) return null;
                // Works on a copy of the default page settings, so the probe paper size applies
                // only to this measurement.
                var page = (PageSettings)ps.DefaultPageSettings.Clone();
                page.PaperSize = new PaperSize("Talrivo etiket", Hundredths(widthMm), Hundredths(heightMm));
                page.Landscape = false;
                // The measurement context is created for the requested paper, so the physical size
                // read below is what the driver actually accepts.
                using (var g = ps.CreateMeasurementGraphics(page))
                {
                    IntPtr hdc = g.GetHdc();
                    try
                    {
                        // Physical pixels divided by DPI, times 25.4, give mm: 4960 pixels at 600
                        // dpi is about 209.9 mm.
                        double dx = GetDeviceCaps(hdc, LogPixelsX), dy = GetDeviceCaps(hdc, LogPixelsY);
                        if (dx <= 0 || dy <= 0) return null;
                        return (GetDeviceCaps(hdc, PhysicalWidth) / dx * 25.4,
                                GetDeviceCaps(hdc, PhysicalHeight) / dy * 25.4);
                    }
                    finally { g.ReleaseHdc(hdc); }
                }
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Needs no printer: a "zpl" mode becomes "windows" because the output is a file. A PDF
        /// gets the full document with no printer and rotation 0; any other extension gets one
        /// bitmap, either an A4 sheet preview or only the first label.
        /// </summary>
        public static void Export(IReadOnlyList<LabelItem> items, LabelTemplate template, string path, string mode = null)
        {
            var s = AppSettings.Current;
            var labels = Expand(items);
            if (labels.Count == 0) return;
            // Unlike Print and Preview, the mode is not passed through EffectiveMode, so "a4" is
            // kept whatever the printer supports.
            string m = (mode ?? s.LabelMode) == "zpl" ? "windows" : mode ?? s.LabelMode;

            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                PrintExport.Document(m == "a4" ? BuildA4(labels, template, null) : BuildStickers(labels, template, null, 0), path);
                return;
            }
            using (var bmp = m == "a4" ? LabelRenderer.PreviewA4(labels, template, s) : LabelRenderer.Preview(template, labels[0], 12d, true))
                PrintExport.BitmapToFile(bmp, path);
        }

        /// <summary>
        /// No licence check and no configured printer are required. A blank printer becomes null,
        /// so NewDocument leaves the system default printer in place.
        /// </summary>
        public static void Preview(IReadOnlyList<LabelItem> items, LabelTemplate template, string mode = null)
        {
            var s = AppSettings.Current;
            var labels = Expand(items);
            if (labels.Count == 0) return;
            var printer = string.IsNullOrWhiteSpace(s.LabelPrinter) ? null : s.LabelPrinter;
            Run(EffectiveMode(mode, printer) == "a4"
                ? BuildA4(labels, template, printer)
                : BuildStickers(labels, template, printer, Rotation), preview: true);
        }

        // -- kopya sayısına göre çoğaltma -------------------------------------------------

        private static List<LabelItem> Expand(IReadOnlyList<LabelItem> items) =>
            items.SelectMany(i => Enumerable.Repeat(i, Math.Max(0, Math.Min(i.Copies, 500)))).ToList();

        // -- etiket yazıcısı ---------------------------------------------------------

        private static PrintDocument BuildStickers(List<LabelItem> labels, LabelTemplate template, string printer, int rotation)
        {
            // The page is sized in mm after the rotation swap, then converted to hundredths of an
            // inch for PaperSize.
            var (pageW, pageH) = PageSize(template, rotation);
            var doc = NewDocument(printer, "Talrivo etiket");
            doc.DefaultPageSettings.PaperSize = new PaperSize("Talrivo etiket", Hundredths(pageW), Hundredths(pageH));
            doc.DefaultPageSettings.Landscape = false;
            int index = 0;
            // Resetting at BeginPrint lets the same document run more than once, as a preview and
            // then a print, starting from the first label each time.
            doc.BeginPrint += (_, _) => index = 0;
            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                // With OriginAtMargins false, the origin sits at the printable-area corner.
                // Shifting back by the hard margins puts 0,0 at the paper's physical corner before
                // rotation is applied.
                var (hardX, hardY) = HardMargins(e);
                g.TranslateTransform(-hardX, -hardY);
                ApplyRotation(g, rotation, pageW, pageH);
                // One label per page at scale 1; pages continue until the index passes the last
                // label.
                LabelRenderer.Draw(g, template, labels[index], 0, 0, 1);
                index++;
                e.HasMorePages = index < labels.Count;
            };
            return doc;
        }

        // -- A4 kâğıt (ızgara hâlinde etiketler) ------------------

        private static PrintDocument BuildA4(List<LabelItem> labels, LabelTemplate template, string printer)
        {
            var s = AppSettings.Current;
            var doc = NewDocument(printer, "Talrivo A4 etiket");
            // Uses the driver's A4 entry if it lists one; otherwise the driver's default paper
            // stays.
            var a4 = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4);
            if (a4 != null) doc.DefaultPageSettings.PaperSize = a4;
            doc.DefaultPageSettings.Landscape = false;

            // Labels per sheet, floored at 1 so every page draws at least one label.
            int perPage = Math.Max(1, s.GridColumns * s.GridRows);
            int index = 0;
            doc.BeginPrint += (_, _) => index = 0;
            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                var (hardX, hardY) = HardMargins(e);

                // The scale only ever shrinks: a 60x40 mm label in a 48x40 cell gets min(0.8, 1.0)
                // = 0.8, and larger cells keep 1.
                double scale = Math.Min(1d, Math.Min(s.GridCellWidthMm / template.WidthMm, s.GridCellHeightMm / template.HeightMm));
                for (int i = 0; i < perPage && index < labels.Count; i++)
                {
                    // Cells fill row by row: with 3 columns, slot 4 is row 1, column 1.
                    int row = i / s.GridColumns, col = i % s.GridColumns;
                    // Cell position is the margin plus whole cells and gaps, minus the hard
                    // margin, so grid settings are measured from the paper edge.
                    float left = (float)(s.GridMarginLeftMm + col * (s.GridCellWidthMm + s.GridGapXmm)) - hardX;
                    float top = (float)(s.GridMarginTopMm + row * (s.GridCellHeightMm + s.GridGapYmm)) - hardY;
                    LabelRenderer.Draw(g, template, labels[index], left, top, (float)scale);
                    index++;
                }
                e.HasMorePages = index < labels.Count;
            };
            return doc;
        }

        // -- PrintDocument yardımcıları ---------------------------------------------

        internal static PrintDocument NewDocument(string printer, string name)
        {
            // Zero margins with OriginAtMargins false keep drawing coordinates free of any
            // soft-margin offset.
            var doc = new PrintDocument { DocumentName = name, OriginAtMargins = false };
            if (!string.IsNullOrWhiteSpace(printer)) doc.PrinterSettings.PrinterName = printer;
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            return doc;
        }

        /// <summary>Yazıcının basamadığı kenar boşlukları (0,01" biriminden) mm olarak.</summary>
        internal static (float X, float Y) HardMargins(PrintPageEventArgs e) =>
            (e.PageSettings.HardMarginX * 0.254f, e.PageSettings.HardMarginY * 0.254f);

        /// <summary>mm değerini 0,01 inçe (PaperSize birimi) çevirir.</summary>
        internal static int Hundredths(double mm) => (int)Math.Round(mm / 25.4 * 100);

        /// <summary>
        /// Printing checks that the printer exists and throws PrintFailure naming it; a preview
        /// opens a modal dialog that is disposed when it closes.
        /// </summary>
        internal static void Run(PrintDocument doc, bool preview)
        {
            if (!preview)
            {
                if (!doc.PrinterSettings.IsValid)
                    throw new PrintFailure("Yazıcı bulunamadı: " + doc.PrinterSettings.PrinterName);
                doc.Print();
                return;
            }
            using var dlg = new System.Windows.Forms.PrintPreviewDialog
            {
                Document = doc,
                Width = 900,
                Height = 700,
                Text = "Baskı önizleme",
                UseAntiAlias = true
            };
            dlg.ShowDialog();
        }
    }
}
