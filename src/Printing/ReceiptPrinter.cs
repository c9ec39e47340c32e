/*
 * Turns a sale into a list of ReceiptLine rows and sends them out in one of three forms: raw
 * ESC/POS bytes, a 203-dpi bitmap page, or a vector PrintDocument. The same forms serve previews
 * and file export. Build makes the rows with Header, VatLines and PaymentLines, and Output then
 * picks the path from ReceiptMode and ReceiptPaperMm. In ESC/POS mode the preview is drawn from
 * the same bytes that would be sent. GDI output first measures every row with DrawLine in
 * measure-only mode, so page and bitmap heights match what is later drawn; ESC/POS output uses
 * either printer text with code-page selection or a fully rasterised image, and the logo and codes
 * always go as GS v 0 rasters. The trimmed logo is cached under a lock, and the chosen font family
 * is cached for the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Printing
{
    public static class ReceiptPrinter
    {
        /// <summary>
        /// Raw bytes for the cash drawer. OpenDrawer sends them as a job of their own, and ESC/POS
        /// receipts place them right after the init command when openDrawer is set.
        /// </summary>
        private static readonly byte[] DrawerKick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
        private const int Dpi = 203;                         // ESC/POS termal sürücüleri için kanonik çözünürlük
        private static readonly object LogoLock = new object();   // hazır logo önbelleği
        /// <summary>
        /// _logoKey and _logo are read and replaced only inside lock(LogoLock) in PreparedLogo. The
        /// key combines the path, the file write time and today's date.
        /// </summary>
        private static string _logoKey;
        /// <summary>
        /// The cached bitmap belongs to this class: PreparedLogo disposes it when the key changes,
        /// so callers only draw from it and never dispose it.
        /// </summary>
        private static Bitmap _logo;

        // CP857 — IBM Türkçe kod sayfası
        private static readonly Dictionary<char, byte> Cp857 = new Dictionary<char, byte>
        {
            {'Ç',128},{'ü',129},{'é',130},{'â',131},{'ä',132},{'à',133},{'ç',135},{'ê',136},
            {'ë',137},{'è',138},{'ï',139},{'î',140},{'ı',141},{'Ä',142},{'É',144},
            {'ô',147},{'ö',148},{'û',150},{'İ',152},{'Ö',153},{'Ü',154},
            {'Ş',158},{'ş',159},{'á',160},{'í',161},{'ó',162},{'ú',163},{'ñ',164},{'Ñ',165},
            {'Ğ',166},{'ğ',167},{'¿',168},{'°',248}
        };

        // CP1254 — Windows Türkçe kod sayfası
        private static readonly Dictionary<char, byte> Cp1254 = new Dictionary<char, byte>
        {
            {'Ç',0xC7},{'ç',0xE7},{'Ğ',0xD0},{'ğ',0xF0},{'İ',0xDD},{'ı',0xFD},
            {'Ö',0xD6},{'ö',0xF6},{'Ş',0xDE},{'ş',0xFE},{'Ü',0xDC},{'ü',0xFC},
            {'Â',0xC2},{'â',0xE2},{'Î',0xCE},{'î',0xEE},{'Û',0xDB},{'û',0xFB}
        };

        // ================================================================
        // Public API
        // ================================================================

        public static void Print(SaleRecord sale, bool openDrawer = false)
        {
            // Reads AppSettings.Current once and passes that same object to both Build and Output;
            // if no printer is chosen, Output throws PrintFailure.
            AppSettings s = AppSettings.Current;
            Output(Build(sale, s), s, sale, preview: false, openDrawer: openDrawer);
        }

        /// <summary>
        /// Uses the same line list as Print, but Output is told to preview, so no printer has to be
        /// selected and no drawer kick is sent.
        /// </summary>
        public static void Preview(SaleRecord sale)
        {
            AppSettings s = AppSettings.Current;
            Output(Build(sale, s), s, sale, preview: true, openDrawer: false);
        }

        public static void PrintLines(List<ReceiptLine> lines)
        {
            // Prints a ready-made line list with no sale: null is passed as the sale to everything
            // that takes one, including the code lookup, and the drawer stays closed.
            Output(lines, AppSettings.Current, null, preview: false, openDrawer: false);
        }

        public static void OpenDrawer()
        {
            // The drawer is wired to the receipt printer, so the kick goes to that printer as a
            // raw job; with no printer chosen, this throws PrintFailure.
            string printer = AppSettings.Current.ReceiptPrinter;
            if (String.IsNullOrWhiteSpace(printer))
                throw new PrintFailure("Fiş yazıcısı seçilmedi; para çekmecesi fiş yazıcısına bağlı olmalı.");
            RawPrinter.Send(printer, DrawerKick, "Talrivo çekmece");
        }

        // Aynı görsel/baskı yolundan geçtiği için ekrandaki önizleme diğerleriyle de aynı dosyayı verir.
        public static void Export(SaleRecord sale, string path)
        {
            AppSettings s = AppSettings.Current;
            // The file extension picks the path. Anything other than .pdf is written as the bitmap
            // from Render; a .pdf in ESC/POS mode wraps that same bitmap in a page; a .pdf in
            // other modes uses the vector document from BuildDocument.
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using (Bitmap bmp = Render(sale, s))
                    PrintExport.BitmapToFile(bmp, path);
            }
            else if (s.ReceiptMode == "escpos")
            {
                using (Bitmap bmp = Render(sale, s))
                    PrintExport.Document(ImageDocument(bmp, s), path);
            }
            else
                PrintExport.Document(BuildDocument(Build(sale, s), s, sale), path);
        }

        public static void PrintTest()
        {
            // Prints the sample sale with the test banner through the normal Output path, so it
            // exercises the chosen mode, paper width and printer.
            AppSettings s = AppSettings.Current;
            SaleRecord sale = SampleSale();
            // Id 0 makes Build print "BİLGİ FİŞİ" where the receipt number would go, because the
            // number is shown only when Id is above zero.
            sale.Id = 0;
            Output(Build(sale, s, test: true), s, sale, preview: false, openDrawer: false);
        }

        public static SaleRecord SampleSale()
        {
            // A fixed three-item cash sale. Amounts are in kuruş and quantities in thousandths:
            // 2000 for the bread gives 1000 × 2 = 2000, and 750 of 4990 per kg gives 3742.5,
            // stored as 3743.
            SaleRecord sale = new SaleRecord
            {
                Id = 1234,
                CreatedAt = Db.Now(),
                PaymentType = PaymentTypes.Cash,
                Items = new List<SaleLine>
                {
                    new SaleLine { Name = "Ekmek",    UnitPriceKurus = 1000, QuantityMilli = 2000, LineTotalKurus = 2000, VatRate = 1 },
                    new SaleLine { Name = "Su 5 L",   UnitPriceKurus = 4500, QuantityMilli = 1000, LineTotalKurus = 4500, VatRate = 1 },
                    new SaleLine { Name = "Domates",  Unit = "kg", UnitPriceKurus = 4990, QuantityMilli = 750, LineTotalKurus = 3743, VatRate = 1 }
                }
            };
            // Total is the sum of the line totals, 2000 + 4500 + 3743 = 10243, and the 20000 paid
            // is above that.
            sale.TotalKurus = sale.Items.Sum(i => i.LineTotalKurus);
            sale.PaidKurus = 20000;
            return sale;
        }

        /// <summary>Fişin önizleme görüntüsü; ESC/POS modunda yazıcıya gidecek byte'lardan çizilir.</summary>
        public static Bitmap Render(SaleRecord sale, AppSettings s, bool test = false)
        {
            // Outside ESC/POS mode this is the GDI bitmap from RenderBitmap. In ESC/POS mode the
            // bytes are built with openDrawer false and interpreted with the same column count and
            // encoding used for printing.
            var lines = Build(sale, s, test);
            if (s.ReceiptMode != "escpos")
                return RenderBitmap(lines, s, sale);
            return EscPosPreview.Render(EscPos(lines, s, sale, false), Columns(s), TextEncoding(s));
        }

        public static List<ReceiptLine> Header(AppSettings s)
        {
            // Every receipt starts with a star rule and the shop name. Address, phone and tax
            // lines follow only when they are not blank.
            var lines = new List<ReceiptLine> { ReceiptLine.Stars(), new ReceiptLine { Left = Shop.Name, Align = "center", Bold = true, Large = true } };
            if (!String.IsNullOrWhiteSpace(Shop.Address)) lines.Add(ReceiptLine.Center(Shop.Address, false, true));
            if (!String.IsNullOrWhiteSpace(Shop.Phone)) lines.Add(ReceiptLine.Center("Tel " + Shop.Phone, false, true));
            // The tax office and tax number are joined by two spaces. If only one is set, it
            // appears alone; if both are blank the line is skipped.
            string tax = String.Join("  ", new[] { Shop.TaxOffice, Shop.TaxNo }.Where(x => !String.IsNullOrWhiteSpace(x)));
            if (tax.Length > 0) lines.Add(ReceiptLine.Center(tax, false, true));
            // ReceiptHeader is split on newlines and each piece is trimmed, so carriage returns
            // disappear and empty lines are dropped.
            foreach (string extra in s.ReceiptHeader.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
                lines.Add(ReceiptLine.Center(extra, false, true));
            return lines;
        }

        public static List<ReceiptLine> Build(SaleRecord sale, AppSettings s, bool test = false)
        {
            // Lays the receipt out top to bottom: header, optional test banner, date and number
            // row, return notice, customer, items, item count, optional VAT breakdown, totals,
            // payments and footer. Every output path uses this one list, so a change here shows up
            // in ESC/POS, bitmap and PDF alike.
            var lines = Header(s);
            if (test)
            {
                lines.Add(ReceiptLine.Center("*** TEST FİŞİ ***", true, false));
                // Turkish letters in the test banner show at a glance whether the selected code
                // page prints them.
                lines.Add(ReceiptLine.Center("ÇĞİÖŞÜ çğıöşü", true, false));
            }

            // itemsTotal is the sum of line totals before discount. sale.TotalKurus is the amount
            // charged, and a negative total marks a return.
            long itemsTotal = sale.Items.Sum(i => i.LineTotalKurus);
            bool isReturn = sale.TotalKurus < 0;

            lines.Add(ReceiptLine.EqualsBar());
            // The row shows "#id" only when Id is above zero; otherwise it shows "BİLGİ FİŞİ",
            // which PrintTest relies on.
            lines.Add(ReceiptLine.Row(Fmt.Local(sale.CreatedAt).ToString("dd.MM.yyyy HH:mm"), sale.Id > 0 ? "#" + sale.Id : "BİLGİ FİŞİ", true, false));
            if (isReturn)
            {
                lines.Add(ReceiptLine.Center("İADE FİŞİ", true, false));
                // SaleNotes.ReturnOf reads the original receipt number from the note; when it
                // yields nothing, the reference line is left out.
                long? orig = SaleNotes.ReturnOf(sale.Note);
                if (orig.HasValue) lines.Add(ReceiptLine.Center("Asıl fiş #" + orig.Value, false, true));
            }
            if (!String.IsNullOrWhiteSpace(sale.CustomerName))
                lines.Add(ReceiptLine.Row("Müşteri", sale.CustomerName, false, false));
            lines.Add(ReceiptLine.Dash());
            lines.Add(ReceiptLine.Row("ÜRÜN", "TUTAR", true, true));
            // Each item takes two rows: its name in bold, then quantity times unit price with the
            // line total at the right.
            foreach (SaleLine line in sale.Items)
            {
                lines.Add(new ReceiptLine { Left = line.Name, Bold = true });
                lines.Add(ReceiptLine.Row(Fmt.Qty(line.QuantityMilli, line.Unit) + " x " + Fmt.Plain(line.UnitPriceKurus), Fmt.Plain(line.LineTotalKurus), false, false));
            }
            lines.Add(ReceiptLine.Dash());
            // Counts item lines, not units: two loaves on one line count as one kalem.
            lines.Add(new ReceiptLine { Left = sale.Items.Count + " kalem", Small = true });

            // The VAT lines are split by rate and scaled to the charged total; see VatLines.
            if (s.ReceiptShowVat)
                lines.AddRange(VatLines(sale.Items, itemsTotal, sale.TotalKurus));

            lines.Add(ReceiptLine.Double());
            // The subtotal and discount rows appear only for a positive discount; otherwise the
            // total row stands alone.
            if (sale.DiscountKurus > 0)
            {
                lines.Add(ReceiptLine.Row("ARA TOPLAM", Fmt.Tl(itemsTotal), false, false));
                lines.Add(ReceiptLine.Row("İNDİRİM", "-" + Fmt.Tl(sale.DiscountKurus), true, false));
            }
            // The total is printed as an absolute value; a return is labelled İADE instead of
            // carrying a minus sign.
            lines.Add(new ReceiptLine { Left = isReturn ? "İADE" : "TOPLAM", Right = Fmt.Tl(Math.Abs(sale.TotalKurus)), Bold = true, Large = true });
            lines.Add(ReceiptLine.EqualsBar());

            // The payment rows depend on PaymentType and on whether this is a return; see
            // PaymentLines.
            lines.AddRange(PaymentLines(sale, isReturn));

            // The closing note points to the breakdown when ReceiptShowVat is on; otherwise it
            // states that VAT is included in the prices.
            lines.Add(ReceiptLine.Center(s.ReceiptShowVat ? "KDV dökümü yukarıdadır" : "Fiyatlara KDV dahildir", false, true));
            lines.Add(ReceiptLine.Stars());
            // Footer text comes from Shop.FooterFor(s) and is split, trimmed and filtered the same
            // way as the header extras.
            foreach (string foot in Shop.FooterFor(s).Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
                lines.Add(ReceiptLine.Center(foot, true, false));
            lines.Add(ReceiptLine.Center("Mali değeri olmayan bilgi fişi", false, true));
            lines.Add(ReceiptLine.Stars());
            return lines;
        }

        private static IEnumerable<ReceiptLine> VatLines(List<SaleLine> items, long itemsTotal, long total)
        {
            // Yields one small row per VAT rate, in ascending rate order. Rates above zero show
            // the base amount and the VAT; zero or negative rates show only the untaxed-base
            // label.
            foreach (IGrouping<int, SaleLine> g in items.GroupBy(i => i.VatRate).OrderBy(g => g.Key))
            {
                long gross = g.Sum(i => i.LineTotalKurus);
                // İndirim fişin tamamına yayılmış olabilir; her grubun brütü orantılı olarak düzeltilir.
                if (itemsTotal != 0 && total != itemsTotal) gross = (long)Math.Round((decimal)gross * total / itemsTotal);
                // VAT is taken out of a VAT-inclusive gross: at 20% on 5400, round(5400 × 20 /
                // 120) = 900, leaving a base of 4500. Math.Round on decimal rounds midpoints to
                // even.
                long vat = g.Key <= 0 ? 0 : (long)Math.Round(gross * g.Key / (100m + g.Key));
                yield return new ReceiptLine
                {
                    Left = g.Key <= 0 ? "KDV'siz matrah" : String.Format("KDV %{0}  {1}", g.Key, Fmt.Plain(gross - vat)),
                    Right = Fmt.Plain(vat), Small = true
                };
            }
        }

        private static IEnumerable<ReceiptLine> PaymentLines(SaleRecord sale, bool isReturn)
        {
            // This is a lazy iterator, so nothing here runs, including the customer lookup, until
            // Build enumerates it through AddRange. abs is the charged amount without its sign.
            long abs = Math.Abs(sale.TotalKurus);
            switch (sale.PaymentType)
            {
                // Split payments show card and cash separately. On a sale, cash is PaidKurus minus
                // CardKurus: 15000 paid with 6000 on card gives 9000 cash.
                case PaymentTypes.Split:
                    if (isReturn)
                    {
                        // For returns, the stored card and cash parts are printed with their signs
                        // flipped.
                        yield return ReceiptLine.Row("KARTA İADE", Fmt.Tl(-sale.CardKurus), true, false);
                        yield return ReceiptLine.Row("NAKİT İADE", Fmt.Tl(-sale.CashPartKurus), true, false);
                    }
                    else
                    {
                        yield return ReceiptLine.Row("KART", Fmt.Tl(sale.CardKurus), true, false);
                        yield return ReceiptLine.Row("NAKİT", Fmt.Tl(sale.PaidKurus - sale.CardKurus), true, false);
                        if (sale.ChangeKurus > 0) yield return ReceiptLine.Row("PARA ÜSTÜ", Fmt.Tl(sale.ChangeKurus), true, false);
                    }
                    break;
                case PaymentTypes.Credit:
                    // Covers a credit sale or a return against credit. Only the label changes; the
                    // amount is abs in both cases.
                    yield return ReceiptLine.Row(isReturn ? "VERESİYEDEN DÜŞÜLDÜ" : "VERESİYE", Fmt.Tl(abs), true, false);
                    // CustomerId is nullable; a null compares as not greater than zero, so the
                    // balance lookup is skipped.
                    if (sale.CustomerId > 0)
                    {
                        // The balance is read from the repository at print time, so a reprint
                        // shows the customer's balance as it is now, not as it was at the sale.
                        Customer c = CustomerRepository.Get(sale.CustomerId.Value);
                        if (c != null) yield return ReceiptLine.Row("GÜNCEL BORÇ", Fmt.Tl(c.BalanceKurus), true, false);
                    }
                    break;
                case PaymentTypes.Card:
                    yield return ReceiptLine.Row(isReturn ? "KARTA İADE" : "KART", Fmt.Tl(abs), true, false);
                    break;
                // Any other payment type, cash included, is printed as cash.
                default:
                    if (isReturn)
                        yield return ReceiptLine.Row("NAKİT İADE", Fmt.Tl(abs), true, false);
                    else
                    {
                        // On a cash sale the tendered amount is printed, followed by change only
                        // when it is positive.
                        yield return ReceiptLine.Row("NAKİT", Fmt.Tl(sale.PaidKurus), true, false);
                        if (sale.ChangeKurus > 0) yield return ReceiptLine.Row("PARA ÜSTÜ", Fmt.Tl(sale.ChangeKurus), true, false);
                    }
                    break;
            }
        }

        // ================================================================
        // Çıktı: önizleme ve baskı aynı görseli/aynı akışı kullanır
        // ================================================================

        private static void Output(List<ReceiptLine> lines, AppSettings s, SaleRecord sale, bool preview, bool openDrawer)
        {
            // Picks one of three paths from ReceiptMode and ReceiptPaperMm: raw ESC/POS bytes, a
            // 203-dpi bitmap page for rolls up to 80 mm, or a vector PrintDocument for wider
            // paper. A printer name is required only when printing; previews run with none
            // selected.
            if (!preview && String.IsNullOrWhiteSpace(s.ReceiptPrinter))
                throw new PrintFailure("Fiş yazıcısı seçilmedi. Yazıcılar ekranından seçin.");

            // Both ESC/POS branches return early. The drawer request is therefore handled inside
            // the byte stream, and the OpenDrawer call at the end is never reached on this path.
            if (s.ReceiptMode == "escpos")
            {
                byte[] escpos = EscPos(lines, s, sale, openDrawer);
                if (!preview)
                {
                    // If a drawer kick was requested, it is already inside these bytes.
                    RawPrinter.Send(s.ReceiptPrinter, escpos, "Talrivo fiş");
                    return;
                }
                // Önizleme, yazıcıya gidecek byte'ların aynısından çizilir (EscPosPreview).
                using (Bitmap prev = EscPosPreview.Render(escpos, Columns(s), TextEncoding(s)))
                    LabelPrinter.Run(ImageDocument(prev, s), preview: true);
                return;
            }

            // Rolls up to 80 mm are printed as one bitmap drawn at 203 dpi; a preview passes a
            // null printer name to the document.
            if (s.ReceiptPaperMm <= 80)
            {
                using (Bitmap bmp = RenderBitmap(lines, s, sale))
                    LabelPrinter.Run(ImageDocument(bmp, s, preview ? null : s.ReceiptPrinter), preview);
            }
            else
                LabelPrinter.Run(BuildDocument(lines, s, sale), preview);

            // escpos'taki drawer kick'le aynı kural: para çekmecesi istendiyse ve önizleme değilse
            // fişle birlikte açılır.
            if (openDrawer && !preview) OpenDrawer();
        }

        /// <summary>
        /// Rolls wider than 58 mm get 48 columns, others 32. These counts drive text wrapping in
        /// EscPosText and, through RowDots at 12 dots each, every raster width: 384 or 576 dots.
        /// </summary>
        private static int Columns(AppSettings s) { return s.ReceiptPaperMm > 58 ? 48 : 32; }

        /// <summary>Bir fiş satırının nokta genişliği: sütun başına 12 nokta.</summary>
        private static int RowDots(AppSettings s) { return Columns(s) * 12; }

        /// <summary>
        /// This encoding is used by the ESC/POS preview and for characters missing from the
        /// Cp857/Cp1254 tables. Unmappable characters become replacement bytes instead of throwing,
        /// and an unknown code page number falls back to 1254.
        /// </summary>
        private static Encoding TextEncoding(AppSettings s)
        {
            if (s.EscPosAsciiOnly) return Encoding.ASCII;
            try { return Encoding.GetEncoding(s.EscPosCodePage, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback); }
            catch (ArgumentException) { return Encoding.GetEncoding(1254, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback); }
        }

        // Rulo genişliğine göre basılabilir içerik genişliği (mm).
        private static float ContentWidthMm(AppSettings s) { return s.ReceiptPaperMm <= 58 ? 48f : s.ReceiptPaperMm <= 80 ? 72f : 80f; }

        private static PrintDocument BuildDocument(List<ReceiptLine> lines, AppSettings s, SaleRecord sale)
        {
            // Vector path: the lines are drawn straight onto the printer's Graphics in
            // millimetres.
            float contentWidth = ContentWidthMm(s);
            int paperWidth = s.ReceiptPaperMm <= 80 ? s.ReceiptPaperMm : 0; // 58/80mm termal rulo; 210mm'de varsayılanı kullan
            PrintDocument document = LabelPrinter.NewDocument(String.IsNullOrWhiteSpace(s.ReceiptPrinter) ? null : s.ReceiptPrinter, "Talrivo fiş");
            // Page height is worked out before printing so a roll is cut to the content: measured
            // lines + 12 mm + the logo and code allowance, never below 60 mm.
            float height = Measure(lines, contentWidth) + 12f + ExtraHeight(s, sale, contentWidth);
            // Wide paper keeps the printer's default size; only roll widths get a custom
            // PaperSize.
            if (paperWidth > 0)
                document.DefaultPageSettings.PaperSize = new PaperSize("Talrivo fiş", LabelPrinter.Hundredths(paperWidth), LabelPrinter.Hundredths(Math.Max(60f, height)));
            document.PrintPage += (_, e) =>
            {
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The hard margins from LabelPrinter.HardMargins are subtracted from both drawing
                // coordinates.
                var (left, top) = LabelPrinter.HardMargins(e);
                // Content is centred on the roll: 80 mm paper with 72 mm content starts 4 mm in.
                // On default-size paper it starts 6 mm in.
                float x = (paperWidth > 0 ? (paperWidth - contentWidth) / 2f : 6f) - left;
                float y = 4f - top;
                // Each Draw call returns the height it used, so y advances through logo, lines,
                // then code, the same order Measure and ExtraHeight budget for.
                y += DrawLogo(g, x, y, contentWidth, s);
                foreach (ReceiptLine line in lines) y += DrawLine(g, line, x, y, contentWidth);
                DrawCode(g, x, y + 1f, contentWidth, s, sale);
                e.HasMorePages = false;
            };
            return document;
        }

        /// <summary>Bitmap önizlemesini sayfa boyutu = görüntü boyutu olacak şekilde basar.</summary>
        private static PrintDocument ImageDocument(Bitmap bmp, AppSettings s, string printer = null)
        {
            // Pixel size is converted at 203 dpi: a 576-pixel-wide image is 576 × 25.4 / 203 ≈
            // 72.07 mm.
            float widthMm = bmp.Width * 25.4f / Dpi;
            float heightMm = bmp.Height * 25.4f / Dpi;
            // On a roll, the page is at least the roll width and is widened if the image is wider;
            // on wider paper it is the image plus 12 mm. The height gets 6 mm extra, 2 mm of it
            // above the image.
            float paperWidth = s.ReceiptPaperMm <= 80 ? Math.Max(s.ReceiptPaperMm, widthMm) : widthMm + 12f;
            PrintDocument document = LabelPrinter.NewDocument(printer, "Talrivo fiş");
            document.DefaultPageSettings.PaperSize = new PaperSize("Talrivo fiş", LabelPrinter.Hundredths(paperWidth), LabelPrinter.Hundredths(heightMm + 6f));
            document.PrintPage += (_, e) =>
            {
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                // Nearest-neighbour scaling with a half-pixel offset keeps the one-bit dots sharp
                // instead of blurring them.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                var (left, top) = LabelPrinter.HardMargins(e);
                // The image is centred: an 80 mm page with a 72.07 mm image gives an offset of
                // about 3.97 mm before margins.
                float x = (paperWidth - widthMm) / 2f - left;
                g.DrawImage(bmp, x, 2f - top, widthMm, heightMm);
                e.HasMorePages = false;
            };
            return document;
        }

        // 203 dpi raster
        private static Bitmap RenderBitmap(List<ReceiptLine> lines, AppSettings s, SaleRecord sale)
        {
            // The bitmap width is the content width in dots, truncated: 48 mm → 383 and 72 mm →
            // 575. The height is measured lines plus the logo and code allowance plus 10 mm.
            float contentWidth = ContentWidthMm(s);
            float heightMm = Measure(lines, contentWidth) + ExtraHeight(s, sale, contentWidth) + 10f;
            var bmp = new Bitmap(Math.Max(1, (int)(contentWidth / 25.4 * Dpi)), Math.Max(1, (int)(heightMm / 25.4 * Dpi)));
            // SetResolution makes millimetre drawing map to 203 dots per inch.
            bmp.SetResolution(Dpi, Dpi);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.PageUnit = GraphicsUnit.Millimeter;
                // Smoothing and text anti-aliasing are off, so everything comes out pure black on
                // white.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                // Drawing starts 3 mm from the top; the caller owns the returned bitmap and
                // disposes it.
                float y = 3f;
                y += DrawLogo(g, 0f, y, contentWidth, s);
                foreach (ReceiptLine line in lines) y += DrawLine(g, line, 0, y, contentWidth);
                DrawCode(g, 0, y + 1f, contentWidth, s, sale);
                return bmp;
            }
        }

        private static float ExtraHeight(AppSettings s, SaleRecord sale, float width)
        {
            // Height budget outside the line list: 2 mm base, plus 16 mm when the logo is shown,
            // plus for a code either half the content width plus 6 mm for QR (72 mm → 42 mm) or 15
            // mm for any other kind. It uses the same ReceiptCodes.For lookup as DrawCode.
            float extra = 2f;
            if (s.ReceiptShowLogo) extra += 16f;
            ReceiptCode code = ReceiptCodes.For(s, sale);
            if (code != null) extra += code.IsQr ? width * 0.5f + 6 : 15f;
            return extra;
        }

        private static Bitmap PreparedLogo(AppSettings s)
        {
            string path = s.ReceiptLogoPath;
            // The cache key changes when the path changes, when the file's write time changes, or
            // when the day changes; a missing file contributes 0 for the time.
            string key = $"{path}|{(File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L)}|{DateTime.Today:yyyyMMdd}";
            lock (LogoLock)
            {
                // A cache hit returns the stored value, a cached null included, so a logo that
                // failed to load is not retried until the key changes.
                if (key == _logoKey) return _logo;
                Image raw = Shop.Logo(path);
                try
                {
                    // The old bitmap is disposed before it is replaced, so no caller may hold on
                    // to it across calls.
                    _logo?.Dispose();
                    // Empty or zero-sized images give null, which DrawLogo and LogoDots treat as
                    // no logo.
                    _logo = raw == null || raw.Width == 0 || raw.Height == 0 ? null : TrimLogo(raw);
                    _logoKey = key;
                    return _logo;
                }
                finally { raw?.Dispose(); }
            }
        }

        /// <summary>Logonun kenarındaki beyaz boşluğu kırpar.</summary>
        private static Bitmap TrimLogo(Image source)
        {
            // The longest side is limited to 600 px and never enlarged: 1200×300 becomes 600×150,
            // while a 200×100 logo keeps its size.
            double scale = Math.Min(1, 600.0 / Math.Max(source.Width, source.Height));
            int workWidth = Math.Max(1, (int)(source.Width * scale));
            int workHeight = Math.Max(1, (int)(source.Height * scale));
            using (var work = new Bitmap(workWidth, workHeight, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(work))
                {
                    // A white background is painted first, so transparent areas read as white when
                    // luminance is measured.
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, workWidth, workHeight);
                }
                float[,] level = Luminance(work);
                // Pixels darker than 235 count as ink, and the loops find the bounding box around
                // them.
                const float darkLevel = 235f;
                int left = workWidth;
                int top = workHeight;
                int right = -1;
                int bottom = -1;
                for (int y = 0; y < workHeight; y++)
                    for (int x = 0; x < workWidth; x++)
                    {
                        if (level[y, x] >= darkLevel) continue;
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                // When no ink is found, the whole scaled image is returned unchanged.
                if (right < 0) return (Bitmap)work.Clone();
                // The crop adds two pixels of margin on each side, clamped to the image.
                // FromLTRB's right and bottom are exclusive, hence +3: ink spanning x 10..50 keeps
                // columns 8 through 52.
                var crop = Rectangle.FromLTRB(Math.Max(0, left - 2), Math.Max(0, top - 2), Math.Min(workWidth, right + 3), Math.Min(workHeight, bottom + 3));
                return work.Clone(crop, PixelFormat.Format32bppArgb);
            }
        }

        /// <summary>Her noktanın parlaklığı; saydam noktalar beyaz zemine karıştırılmış sayılır.</summary>
        private static float[,] Luminance(Bitmap bmp)
        {
            // Returns a [row, column] grid of 0–255 brightness using the 0.299/0.587/0.114
            // weights. Rows are copied one at a time from Scan0 + row × Stride into a packed
            // array.
            int width = bmp.Width, height = bmp.Height;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] words = new int[width * height];
            for (int row = 0; row < height; row++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, words, row * width, width);
            bmp.UnlockBits(data);
            var level = new float[height, width];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    int pixel = words[row * width + column];
                    // Each int holds alpha in its top byte, then red, green and blue, as
                    // Format32bppArgb reads on little-endian machines.
                    float alpha = ((pixel >> 24) & 0xFF) / 255f;
                    float gray = 0.299f * ((pixel >> 16) & 0xFF) + 0.587f * ((pixel >> 8) & 0xFF) + 0.114f * (pixel & 0xFF);
                    // Example: black at alpha 128 gives 0 × 0.502 + 255 × 0.498 ≈ 127, and a fully
                    // transparent pixel reads as 255.
                    level[row, column] = gray * alpha + 255f * (1f - alpha); // beyaz zemine karışınca
                }
            return level;
        }

        /// <summary>Logoyu en çok 34 mm genişlik ve 15 mm yükseklikte ortalayarak çizer.</summary>
        private static float DrawLogo(Graphics g, float x, float y, float width, AppSettings s)
        {
            // Returns the height used, or 0 when the logo is off or missing, so callers can add
            // the result to y in every case.
            if (!s.ReceiptShowLogo) return 0f;
            Bitmap logo = PreparedLogo(s);
            if (logo == null) return 0f;
            // The scale maps logo pixels to millimetres: a 600×150 logo on 72 mm content gets
            // min(34/600, 15/150) ≈ 0.0567 and is drawn 34 × 8.5 mm.
            float scale = Math.Min(Math.Min(34f, width) / logo.Width, 15f / logo.Height);
            float w = logo.Width * scale, h = logo.Height * scale;
            g.DrawImage(logo, x + (width - w) / 2f, y, w, h);
            // Leaves a 1.2 mm gap below the logo.
            return h + 1.2f;
        }

        private static float DrawCode(Graphics g, float x, float y, float width, AppSettings s, SaleRecord sale)
        {
            // Draws the sale's code image centred with its caption below; returns 0 when
            // ReceiptCodes.For gives nothing.
            ReceiptCode code = ReceiptCodes.For(s, sale);
            if (code == null) return 0f;
            // The code is built at the content width in dots, 72 mm → round(575.4) = 575, and then
            // converted back to millimetres for drawing.
            using (Bitmap bmp = ToBitmap(code.Dots((int)Math.Round(width / 25.4f * Dpi))))
            {
                float w = bmp.Width * 25.4f / Dpi, h = bmp.Height * 25.4f / Dpi;
                // The Graphics belongs to the caller, so the interpolation and offset modes are
                // restored after the image is drawn.
                System.Drawing.Drawing2D.InterpolationMode oldInterpolation = g.InterpolationMode;
                System.Drawing.Drawing2D.PixelOffsetMode oldOffset = g.PixelOffsetMode;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(bmp, x + (width - w) / 2f, y, w, h);
                g.InterpolationMode = oldInterpolation;
                g.PixelOffsetMode = oldOffset;
                // Leaves a 0.8 mm gap between the code and its caption.
                float used = h + 0.8f;
                if (code.Caption.Length > 0)
                    used += DrawLine(g, ReceiptLine.Center(code.Caption, false, true), x, y + used, width);
                return used;
            }
        }

        private static Bitmap ToBitmap(bool[,] dots)
        {
            // Turns a [row, column] dot grid into an opaque 203-dpi bitmap in which true is black
            // and false is white.
            int height = dots.GetLength(0), width = dots.GetLength(1);
            var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
            int[] words = new int[width * height];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                    words[row * width + column] = dots[row, column] ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // One copy fills the whole image because 32-bit rows carry no padding, so Stride
            // equals width × 4.
            System.Runtime.InteropServices.Marshal.Copy(words, 0, data.Scan0, words.Length);
            bmp.UnlockBits(data);
            bmp.SetResolution(Dpi, Dpi);
            return bmp;
        }

        // ---- Ölçüm ve çizim --------

        private static float Measure(List<ReceiptLine> lines, float width)
        {
            // Measures on a 203-dpi scratch Graphics in millimetres by running DrawLine in
            // measure-only mode, so the heights follow the same rules the drawing uses.
            using (var bmp = new Bitmap(10, 10))
            {
                bmp.SetResolution(Dpi, Dpi);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.PageUnit = GraphicsUnit.Millimeter;
                    return lines.Sum(l => DrawLine(g, l, 0, 0, width, measureOnly: true));
                }
            }
        }

        private static float DrawLine(Graphics g, ReceiptLine line, float x, float y, float width, bool measureOnly = false)
        {
            // Draws or measures one row and returns its height in millimetres. With measureOnly
            // the same height comes back without drawing, which keeps page sizes and drawing in
            // step.
            if (line.Rule) return DrawRule(g, line, x, y, width, measureOnly);
            // Font size in points: 12 for Large, 6.5 for Small, 8 otherwise.
            using (Font font = ReceiptFont(line.Large ? 12f : line.Small ? 6.5f : 8f, line.Bold))
            using (var format = new StringFormat
            {
                Alignment = line.Align == "center" ? StringAlignment.Center : line.Align == "right" ? StringAlignment.Far : StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                float rightW = 0;
                // The right-hand text is measured first, and the left text gets the rest of the
                // width minus a 0.8 mm gap, but never less than 8 mm.
                if (line.Right != null) { SizeF sz = g.MeasureString(line.Right, font); rightW = sz.Width + 0.8f; }
                // A height of 1000 lets long left text wrap onto several lines, and the row grows
                // to fit.
                SizeF area = new SizeF(Math.Max(8f, width - rightW), 1000f);
                SizeF measured = g.MeasureString(line.Left, font, area, format);
                // The row height is the wrapped text height or one font line, whichever is taller,
                // plus 0.15 mm; the return adds another 0.15 mm of spacing.
                float rowH = Math.Max(measured.Height, font.GetHeight(g)) + 0.15f;
                if (!measureOnly)
                {
                    g.DrawString(line.Left, font, Brushes.Black, new RectangleF(x, y, area.Width, rowH), format);
                    // The right text is aligned to the far edge across the full width, on the same
                    // row as the left text.
                    if (line.Right != null)
                        using (var rf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                            g.DrawString(line.Right, font, Brushes.Black, new RectangleF(x, y, width, rowH), rf);
                }
                return rowH + 0.15f;
            }
        }

        private static float DrawRule(Graphics g, ReceiptLine line, float x, float y, float width, bool measureOnly)
        {
            // Rules have fixed heights in both drawing and measuring: 3.2 mm for stars and equals,
            // 2.4 mm for double and 1.9 mm for any other style.
            if (line.RuleStyle == "stars" || line.RuleStyle == "equals")
            {
                char ch = line.RuleStyle == "stars" ? '*' : '=';
                if (!measureOnly)
                    using (var mono = new Font("Consolas", 7f, GraphicsUnit.Point))
                    {
                        // The character count fills the width: the measured "=" width is scaled by
                        // 0.72 and kept at 1.2 mm or more, and at least 8 characters are drawn.
                        float cellWidth = Math.Max(1.2f, g.MeasureString("=", mono).Width * 0.72f);
                        int count = Math.Max(8, (int)(width / cellWidth));
                        using (var fmt = new StringFormat { Alignment = StringAlignment.Center })
                            g.DrawString(new string(ch, count), mono, Brushes.Black, new RectangleF(x, y, width, 3.2f), fmt);
                    }
                return 3.2f;
            }
            if (!measureOnly)
            {
                using (var pen = new Pen(Color.Black, line.RuleStyle == "double" ? 0.35f : 0.18f))
                {
                    if (line.RuleStyle == "dash") pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    g.DrawLine(pen, x, y + 0.9f, x + width, y + 0.9f);
                    if (line.RuleStyle == "double") g.DrawLine(pen, x, y + 1.6f, x + width, y + 1.6f);
                }
            }
            return line.RuleStyle == "double" ? 2.4f : 1.9f;
        }

        // ================================================================
        // ESC/POS — doğrudan yazıcı
        // ================================================================

        private static byte[] EscPos(List<ReceiptLine> lines, AppSettings s, SaleRecord sale, bool openDrawer)
        {
            // Raster seçiliyse fiş görüntü olarak, değilse düz metin komutlarıyla gönderilir.
            return s.EscPosRaster ? EscPosRaster(lines, s, sale, openDrawer) : EscPosText(lines, s, sale, openDrawer);
        }

        private static byte[] EscPosRaster(List<ReceiptLine> lines, AppSettings s, SaleRecord sale, bool openDrawer)
        {
            // Sends the whole receipt as images, so no code page is selected; the text is drawn by
            // DrawLine just as in the GDI output. The order is init, optional drawer kick, logo,
            // lines, code and caption, feed, then cut.
            int lineRowDots = RowDots(s);
            using (MemoryStream ms = new MemoryStream())
            {
                Write(ms, 0x1B, 0x40); // init

                if (openDrawer) Write(ms, DrawerKick);

                // The logo is dithered into a grid as wide as the full row; it is null when the
                // logo is disabled or missing.
                bool[,] logo = LogoDots(s, lineRowDots);
                if (logo != null)
                {
                    Raster(ms, logo);
                    Write(ms, 0x1B, 0x4A, 8); // 8 nokta besleme
                }

                Raster(ms, LinesDots(lines, lineRowDots));

                ReceiptCode code = ReceiptCodes.For(s, sale);
                if (code != null)
                {
                    // ESC J feeds 12 dots before the code and 6 dots after it.
                    Write(ms, 0x1B, 0x4A, 12);
                    Raster(ms, code.Dots(lineRowDots));
                    Write(ms, 0x1B, 0x4A, 6);
                    if (code.Caption.Length > 0)
                        Raster(ms, TextDots(code.Caption, lineRowDots));
                }

                Write(ms, 0x1B, 0x64, 4); // kes öncesi besleme
                Write(ms, 0x1D, 0x56, 0x42, 0x00); // feed + full cut
                return ms.ToArray();
            }
        }

        private static bool[,] LinesDots(List<ReceiptLine> lines, int rowDots)
        {
            // Draws the lines on a bitmap exactly rowDots wide; the content width is worked back
            // from dots, 576 → 576 × 25.4 / 203 ≈ 72.07 mm.
            float contentWidth = rowDots * 25.4f / Dpi;
            // The height is the measured total plus 1 mm, rounded up to whole dots.
            int height = Math.Max(1, (int)Math.Ceiling((Measure(lines, contentWidth) + 1f) / 25.4f * Dpi));
            using (var bmp = new Bitmap(rowDots, height, PixelFormat.Format32bppArgb))
            {
                bmp.SetResolution(Dpi, Dpi);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.PageUnit = GraphicsUnit.Millimeter;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    float y = 0;
                    foreach (ReceiptLine line in lines) y += DrawLine(g, line, 0, y, contentWidth);
                }
                // Any pixel with luminance below 200 becomes a printed dot.
                return Threshold(bmp, 200);
            }
        }

        private static bool[,] Threshold(Bitmap bmp, float level)
        {
            // Marks each pixel true, meaning print, when its luminance is below level; the grid is
            // [row, column].
            float[,] lum = Luminance(bmp);
            var dots = new bool[bmp.Height, bmp.Width];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    dots[y, x] = lum[y, x] < level;
            return dots;
        }

        public static void PrintCodePageTest(AppSettings s)
        {
            // Prints the same Turkish letters once for each ESC t value from 0 to 63, so the user
            // can see which number prints them correctly. The letters are always encoded with the
            // current EscPosCodePage; only the ESC t number changes from row to row.
            if (String.IsNullOrWhiteSpace(s.ReceiptPrinter))
                throw new PrintFailure("Fiş yazıcısı seçilmedi.");
            using (MemoryStream ms = new MemoryStream())
            {
                Write(ms, 0x1B, 0x40);
                SelectTurkish(ms, s);
                // The intro is plain ASCII so it reads correctly whatever table the printer is set
                // to.
                byte[] intro = Encoding.ASCII.GetBytes("Kod sayfasi testi (" + s.EscPosCodePage + ")\nDogru okunan satirin numarasini\n'ESC t komut no' alanina yazin.\n\n");
                ms.Write(intro, 0, intro.Length);
                // Each row resends the character-set commands before its ESC t, so every row
                // starts from the same state.
                for (int cp = 0; cp < 64; cp++)
                {
                    Write(ms, 0x1C, 0x2E);                 // FS .
                    Write(ms, 0x1B, 0x52, 0x10);           // ESC R — karakter seti
                    Write(ms, 0x1B, 0x74, (byte)cp);       // ESC t n — denenen kod sayfası
                    byte[] line = Encoding.ASCII.GetBytes(cp.ToString("00") + ": ");
                    ms.Write(line, 0, line.Length);
                    byte[] tr = EncodeText("ÇĞİÖŞÜ çğıöşü\n", s);
                    ms.Write(tr, 0, tr.Length);
                }
                // The table is reset to 0 before feeding and cutting.
                Write(ms, 0x1B, 0x74, 0);
                Write(ms, 0x1B, 0x64, 4);
                Write(ms, 0x1D, 0x56, 0x42, 0x00);
                RawPrinter.Send(s.ReceiptPrinter, ms.ToArray(), "Talrivo kod sayfası testi");
            }
        }

        private static byte[] EscPosText(List<ReceiptLine> lines, AppSettings s, SaleRecord sale, bool openDrawer)
        {
            // Text mode: the printer's own font prints the lines, with alignment, bold and size
            // set per line through ESC a, ESC E and GS !, and the text encoded by EncodeText. Only
            // the logo and the code are sent as rasters.
            int cols = Columns(s);
            int widthDots = RowDots(s);
            using (MemoryStream ms = new MemoryStream())
            {
                Write(ms, 0x1B, 0x40); // init
                SelectTurkish(ms, s);

                if (openDrawer) Write(ms, DrawerKick);

                bool[,] logo = LogoDots(s, widthDots);
                if (logo != null)
                {
                    Raster(ms, logo);
                    Write(ms, 0x1B, 0x4A, 8); // logo sonrası: 8/203 inç
                    // The character table is selected again after the logo raster, just as it is
                    // after the code.
                    SelectTurkish(ms, s);
                }

                foreach (ReceiptLine line in lines)
                {
                    // A rule becomes a full row of characters, centred, with plain weight and
                    // size: '*' for stars, '=' for equals and double, '-' for anything else.
                    if (line.Rule)
                    {
                        Write(ms, 0x1B, 0x61, 0x01);
                        Write(ms, 0x1B, 0x45, 0x00);
                        Write(ms, 0x1D, 0x21, 0x00);
                        char ch = line.RuleStyle == "stars" ? '*' : (line.RuleStyle == "equals" || line.RuleStyle == "double" ? '=' : '-');
                        Text(ms, new string(ch, cols) + "\n", s);
                        continue;
                    }

                    // Large text uses GS ! 0x11, double width and height, so only half the columns
                    // fit: 24 of 48.
                    int textCols = line.Large ? cols / 2 : cols;
                    Write(ms, 0x1B, 0x61, (byte)(line.Align == "center" ? 0x01 : line.Align == "right" ? 0x02 : 0x00));
                    Write(ms, 0x1B, 0x45, (byte)(line.Bold ? 1 : 0));
                    Write(ms, 0x1D, 0x21, (byte)(line.Large ? 0x11 : 0x00));
                    // Wrap always returns at least one element, so parts[parts.Count - 1] exists
                    // even for empty text.
                    var parts = Wrap(line.Left, textCols);
                    if (line.Right == null)
                    {
                        foreach (string part in parts) Text(ms, part + "\n", s);
                        continue;
                    }
                    for (int i = 0; i < parts.Count - 1; i++) Text(ms, parts[i] + "\n", s);
                    string last = parts[parts.Count - 1], right = line.Right;
                    // If the last part and the right text do not fit on one row with a space
                    // between them, the part gets its own row and the right text follows alone at
                    // the right edge.
                    if (last.Length + right.Length + 1 > textCols) { Text(ms, last + "\n", s); last = ""; }
                    // The padding pushes the right text to the last column: on 32 columns, a
                    // 5-character left and a 6-character right get 21 spaces. At least one space
                    // is always kept.
                    Text(ms, last + new string(' ', Math.Max(1, textCols - last.Length - right.Length)) + right + "\n", s);
                }

                // Barkod/QR raster olarak basılır
                ReceiptCode code = ReceiptCodes.For(s, sale);
                if (code != null)
                {
                    Write(ms, 0x1B, 0x4A, 12); // ~1,5 mm
                    Raster(ms, code.Dots(widthDots));
                    Write(ms, 0x1B, 0x4A, 6);
                    if (code.Caption.Length > 0)
                        Raster(ms, TextDots(code.Caption, widthDots));
                    SelectTurkish(ms, s); // raster sonrası karakter tablosunu geri kur
                }

                // Size, bold and alignment are reset so the next job starts plain.
                Write(ms, 0x1D, 0x21, 0x00);
                Write(ms, 0x1B, 0x45, 0x00);
                Write(ms, 0x1B, 0x61, 0x00);

                Write(ms, 0x1B, 0x64, 4); // kes öncesi besleme
                Write(ms, 0x1D, 0x56, 0x42, 0x00); // feed + full cut
                return ms.ToArray();
            }
        }

        private static void Raster(MemoryStream ms, bool[,] dots)
        {
            // Writes the dots as GS v 0 images in slices of at most 128 rows, so 300 rows go out
            // as 128, 128 and 44. Each row is padded to whole bytes, 575 dots → 72 bytes, with the
            // leftmost dot in the high bit.
            int height = dots.GetLength(0), width = dots.GetLength(1);
            int widthBytes = (width + 7) / 8;
            for (int start = 0; start < height; start += 128)
            {
                int chunk = Math.Min(128, height - start);
                // The eight-byte header is the command, mode 0, then the width in bytes and the
                // height in rows, each as low byte then high byte.
                ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)(widthBytes & 0xFF), (byte)(widthBytes >> 8), (byte)(chunk & 0xFF), (byte)(chunk >> 8) }, 0, 8);
                for (int row = start; row < start + chunk; row++)
                    for (int byteIndex = 0; byteIndex < widthBytes; byteIndex++)
                    {
                        byte value = 0;
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int x = byteIndex * 8 + bit;
                            if (x < width && dots[row, x]) value |= (byte)(0x80 >> bit);
                        }
                        ms.WriteByte(value);
                    }
            }
        }

        private static bool[,] TextDots(string text, int rowDots)
        {
            // Renders a caption as dots: 19-pixel bold text, centred in rows of 26 pixels, wrapped
            // greedily to rowDots minus 8. A single word wider than that stays on its own row and
            // is not split.
            using (Font font = new Font(ReceiptFace(), 19f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var measure = new Bitmap(1, 1))
            using (Graphics measuring = Graphics.FromImage(measure))
            {
                float Width(string t) => measuring.MeasureString(t, font, int.MaxValue, StringFormat.GenericTypographic).Width;
                var parts = new List<string>();
                StringBuilder run = new StringBuilder();
                foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = run.Length == 0 ? word : run + " " + word;
                    // A word starts a new row only when the current row is not empty and adding
                    // the word would go past the width.
                    if (run.Length > 0 && Width(candidate) > rowDots - 8) { parts.Add(run.ToString()); run.Clear(); run.Append(word); }
                    else { run.Clear(); run.Append(candidate); }
                }
                if (run.Length > 0) parts.Add(run.ToString());
                // At least one row is allocated, so empty text yields one blank 26-pixel row.
                using (var bmp = new Bitmap(rowDots, Math.Max(1, parts.Count) * 26, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    using (var format = new StringFormat(StringFormat.GenericTypographic)
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    })
                    {
                        for (int i = 0; i < parts.Count; i++)
                            g.DrawString(parts[i], font, Brushes.Black, new RectangleF(0, i * 26, rowDots, 26), format);
                    }
                    return Threshold(bmp, 200);
                }
            }
        }

        private static bool[,] LogoDots(AppSettings s, int rowDots)
        {
            // Scales the prepared logo to at most 60% of the row width, and to at most 120 dots
            // tall on rows of 384 dots or fewer or 150 otherwise. It then dithers the logo and
            // centres it in a grid as wide as the full row.
            if (!s.ReceiptShowLogo) return null;
            Bitmap source = PreparedLogo(s);
            if (source == null) return null;
            int availableDots = rowDots * 6 / 10;
            int maxHeight = rowDots <= 384 ? 120 : 150;
            // Example: a 600×150 logo on 576 dots has 345 dots available, scale min(345/600,
            // 150/150) = 0.575, giving 345×86 placed from column 115.
            double scale = Math.Min((double)availableDots / source.Width, (double)maxHeight / source.Height);
            int logoWidth = Math.Max(1, (int)(source.Width * scale));
            int logoHeight = Math.Max(1, (int)(source.Height * scale));
            using (var bmp = new Bitmap(logoWidth, logoHeight, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, logoWidth, logoHeight);
                }
                float[,] level = Luminance(bmp);
                var result = new bool[logoHeight, rowDots];
                int left = (rowDots - logoWidth) / 2;
                for (int y = 0; y < logoHeight; y++)
                    for (int x = 0; x < logoWidth; x++)
                    {
                        float oldLevel = level[y, x];
                        // Floyd–Steinberg dithering: each pixel is cut at 128 and its error is
                        // pushed right (7/16), down-left (3/16), down (5/16) and down-right
                        // (1/16), so grey areas print as dot patterns.
                        bool black = oldLevel < 128f;
                        result[y, left + x] = black;
                        float error = oldLevel - (black ? 0 : 255);
                        if (x + 1 < logoWidth) level[y, x + 1] += error * 7 / 16f;
                        if (y + 1 < logoHeight)
                        {
                            if (x > 0) level[y + 1, x - 1] += error * 3 / 16f;
                            level[y + 1, x] += error * 5 / 16f;
                            if (x + 1 < logoWidth) level[y + 1, x + 1] += error / 16f;
                        }
                    }
                return result;
            }
        }

        private static List<string> Wrap(string text, int cols)
        {
            // Greedy word wrap to cols characters. Words longer than cols are cut into cols-sized
            // pieces, each on its own row, and the remainder starts the next row; the result
            // always has at least one entry, possibly empty.
            var result = new List<string>();
            var current = new StringBuilder();
            foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string rest = word;
                // With cols 10, "Portakal suyu 1 L" gives "Portakal" and "suyu 1 L", and a
                // 23-letter word gives two 10-letter rows with 3 letters carried on.
                for (; rest.Length > cols; rest = rest.Substring(cols))
                {
                    if (current.Length > 0) { result.Add(current.ToString()); current.Clear(); }
                    result.Add(rest.Substring(0, cols));
                }
                if (current.Length > 0 && current.Length + 1 + rest.Length > cols) { result.Add(current.ToString()); current.Clear(); }
                if (current.Length > 0) current.Append(' ');
                current.Append(rest);
            }
            result.Add(current.ToString());
            return result;
        }

        private static void SelectTurkish(MemoryStream ms, AppSettings s)
        {
            // Sends FS . and ESC R, then ESC t with EscPosCodePageCommand unless ASCII-only.
            // EncodeText picks its byte table from EscPosCodePage, a separate setting, so the two
            // have to describe the same table.
            Write(ms, 0x1C, 0x2E); // FS .
            Write(ms, 0x1B, 0x52, 0x10); // ESC R — karakter seti
            if (!s.EscPosAsciiOnly) Write(ms, 0x1B, 0x74, (byte)s.EscPosCodePageCommand);
        }

        private static byte[] EncodeText(string text, AppSettings s)
        {
            // ASCII-only mode transliterates first. Otherwise ASCII passes through, and characters
            // found in the table (Cp1254 for code page 1254, Cp857 for any other value) become one
            // byte each. Everything else goes through TextEncoding, which may write replacement
            // bytes.
            if (s.EscPosAsciiOnly) return Encoding.ASCII.GetBytes(Ascii(text));
            // Example: 'ş' becomes 159 with code page 857 and 0xFE with 1254.
            Dictionary<char, byte> table = s.EscPosCodePage == 1254 ? Cp1254 : Cp857;
            Encoding fallback = TextEncoding(s);
            using (var ms = new MemoryStream(text.Length))
            {
                foreach (char c in text)
                {
                    if (c < 128) ms.WriteByte((byte)c);
                    else if (table.TryGetValue(c, out byte b)) ms.WriteByte(b);
                    else
                    {
                        byte[] fb = fallback.GetBytes(c.ToString());
                        ms.Write(fb, 0, fb.Length);
                    }
                }
                return ms.ToArray();
            }
        }

        // Önizleme ile baskı aynı yazı ailesini kullanır: listedeki ilk kurulu aile seçilir.
        private static string _receiptFace;
        private static string ReceiptFace()
        {
            // The name check catches GDI+ quietly substituting another family when the requested
            // one is missing. The first match is cached for the process, and Arial is the result
            // when none match.
            if (_receiptFace != null) return _receiptFace;
            foreach (string c in new[] { "Arial", "Tahoma", "Microsoft Sans Serif", "Segoe UI" })
            {
                try { using (var f = new Font(c, 10f, FontStyle.Regular, GraphicsUnit.Point)) if (String.Equals(f.FontFamily.Name, c, StringComparison.OrdinalIgnoreCase)) return _receiptFace = c; }
                catch (ArgumentException) { }
            }
            return _receiptFace = "Arial";
        }
        /// <summary>
        /// All GDI receipt text, in previews and prints alike, uses this family with sizes in
        /// points.
        /// </summary>
        private static Font ReceiptFont(float sizePt, bool bold) { return new Font(ReceiptFace(), sizePt, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point); }

        private static string Ascii(string text)
        {
            // Transliterates Turkish letters to plain Latin and turns any other non-ASCII
            // character into '?': "Şeker ₺" → "Seker ?".
            var map = new Dictionary<char, char> { { 'ç', 'c' }, { 'Ç', 'C' }, { 'ğ', 'g' }, { 'Ğ', 'G' }, { 'ı', 'i' }, { 'İ', 'I' }, { 'ö', 'o' }, { 'Ö', 'O' }, { 'ş', 's' }, { 'Ş', 'S' }, { 'ü', 'u' }, { 'Ü', 'U' } };
            var sb = new StringBuilder(text.Length);
            foreach (char c in text) { char m; sb.Append(map.TryGetValue(c, out m) ? m : (c < 128 ? c : '?')); }
            return sb.ToString();
        }

        /// <summary>
        /// Writes raw command bytes without any encoding.
        /// </summary>
        private static void Write(MemoryStream ms, params byte[] b) { ms.Write(b, 0, b.Length); }
        /// <summary>
        /// Encodes the text according to the code-page settings before writing it.
        /// </summary>
        private static void Text(MemoryStream ms, string t, AppSettings s) { byte[] b = EncodeText(t, s); ms.Write(b, 0, b.Length); }
    }
}
