/*
 * Holds the ready-made label sizes: roll labels, and A4 sheets laid out as a grid of cells. All
 * measures are in millimetres. Every title and detail text is built on each read through SizeText
 * and Mm, so changing Mm's format changes them all. A sheet grid goes into AppSettings through
 * ApplyTo and comes back through FromSettings. Matches checks saved settings against a listed
 * sheet within 0.05 mm, while SameSize takes the wider 0.5 mm tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Talrivo.Desktop.Data;

namespace Talrivo.Desktop.Printing
{
    /// <summary>Piyasadaki rulo etiket ölçüsü.</summary>
    public sealed class RollSize
    {
        /// <summary>
        /// Stores the values without checks, width before height; for example 40, 30 gives the
        /// Title "40×30 mm".
        /// </summary>
        public RollSize(string group, string note, string templateName, double widthMm, double heightMm)
        {
            Group = group;
            Note = note;
            TemplateName = templateName;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public string Group { get; }
        /// <summary>
        /// Computed on each read rather than stored, so it always follows WidthMm and HeightMm;
        /// TemplateName is a separate fixed string.
        /// </summary>
        public string Title => LabelSizes.SizeText(WidthMm, HeightMm);
        public string Note { get; }
        public string TemplateName { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }
    }

    /// <summary>A4 etiket kâğıdının ızgarası: sütun, satır, hücre ölçüsü, kenar ve aralıklar (mm).</summary>
    public sealed class SheetLayout
    {
        /// <summary>
        /// Takes no validation, so zero or negative counts and sizes are kept as given.
        /// </summary>
        public SheetLayout(string title, int columns, int rows, double cellWidthMm, double cellHeightMm,
            double marginTopMm, double marginLeftMm, double gapXmm, double gapYmm)
        {
            Title = title;
            Columns = columns;
            Rows = rows;
            CellWidthMm = cellWidthMm;
            CellHeightMm = cellHeightMm;
            MarginTopMm = marginTopMm;
            MarginLeftMm = marginLeftMm;
            GapXmm = gapXmm;
            GapYmm = gapYmm;
        }

        public string Title { get; }
        /// <summary>
        /// For 3 columns, 8 rows and a 63.5×33.9 cell this reads "3×8 = 24 etiket · hücre 63,5×33,9
        /// mm".
        /// </summary>
        public string Detail => $"{Columns}×{Rows} = {PerPage} etiket · hücre {LabelSizes.SizeText(CellWidthMm, CellHeightMm)}";
        /// <summary>
        /// Unlike SizeText, this has no " mm" suffix: a 63.5×33.9 cell gives "A4 hücre 63,5×33,9".
        /// </summary>
        public string TemplateName => "A4 hücre " + LabelSizes.Mm(CellWidthMm) + "×" + LabelSizes.Mm(CellHeightMm);
        public int Columns { get; }
        public int Rows { get; }
        /// <summary>
        /// For example, 4 columns × 10 rows gives 40.
        /// </summary>
        public int PerPage => Columns * Rows;
        public double CellWidthMm { get; }
        public double CellHeightMm { get; }
        public double MarginTopMm { get; }
        public double MarginLeftMm { get; }
        public double GapXmm { get; }
        public double GapYmm { get; }

        /// <summary>Writes the grid into the settings; the caller saves them.</summary>
        public void ApplyTo(AppSettings settings)
        {
            // Overwrites all eight grid values. Title is not stored, so a later FromSettings gets
            // the generic title.
            settings.GridColumns = Columns;
            settings.GridRows = Rows;
            settings.GridCellWidthMm = CellWidthMm;
            settings.GridCellHeightMm = CellHeightMm;
            settings.GridMarginTopMm = MarginTopMm;
            settings.GridMarginLeftMm = MarginLeftMm;
            settings.GridGapXmm = GapXmm;
            settings.GridGapYmm = GapYmm;
        }

        /// <summary>True when the saved grid has this sheet's counts and, to 0.05 mm, its measures.</summary>
        public bool Matches(AppSettings settings)
        {
            // The test is strictly less than 0.05, so a 0.04 mm difference passes and a 0.1 mm
            // difference fails; column and row counts must be equal.
            static bool Near(double a, double b) => Math.Abs(a - b) < 0.05;
            return settings.GridColumns == Columns && settings.GridRows == Rows
                && Near(settings.GridCellWidthMm, CellWidthMm) && Near(settings.GridCellHeightMm, CellHeightMm)
                && Near(settings.GridMarginTopMm, MarginTopMm) && Near(settings.GridMarginLeftMm, MarginLeftMm)
                && Near(settings.GridGapXmm, GapXmm) && Near(settings.GridGapYmm, GapYmm);
        }

        /// <summary>
        /// The title is always the fixed custom title, even when the saved grid equals a listed
        /// sheet; to name a listed sheet, test Matches against each entry of Sheets.
        /// </summary>
        public static SheetLayout FromSettings(AppSettings settings) => new SheetLayout("Özel A4 düzeni",
            settings.GridColumns, settings.GridRows, settings.GridCellWidthMm, settings.GridCellHeightMm,
            settings.GridMarginTopMm, settings.GridMarginLeftMm, settings.GridGapXmm, settings.GridGapYmm);
    }

    /// <summary>Hazır etiket ölçüleri: rulolar ve A4 etiket kâğıtları.</summary>
    public static class LabelSizes
    {
        /// <summary>
        /// The Turkish culture writes a comma as the decimal separator, so Mm gives the same text
        /// on any machine culture.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Width comes before height, so "Raf 40×58" is taller than it is wide. Entries that share
        /// a Group string belong to the same category.
        /// </summary>
        public static IReadOnlyList<RollSize> Rolls { get; } = new[]
        {
            new RollSize("Fiyat etiketi", "En yaygın market fiyat etiketi", "Standart 40×30", 40, 30),
            new RollSize("Fiyat etiketi", "Küçük ürün, kozmetik", "Fiyat 30×20", 30, 20),
            new RollSize("Fiyat etiketi", "Dar raf, şarküteri", "Fiyat 40×20", 40, 20),
            new RollSize("Fiyat etiketi", "Büyük fiyat, eski fiyat ile", "Fiyat 50×30", 50, 30),
            new RollSize("Fiyat etiketi", "İndirim etiketi", "Fiyat 50×40", 50, 40),
            new RollSize("Raf etiketi", "Raf, eski ve yeni fiyat", "Raf 58×40", 58, 40),
            new RollSize("Raf etiketi", "Raf kenarı", "Raf 58×38", 58, 38),
            new RollSize("Raf etiketi", "Raf, geniş", "Raf 60×40", 60, 40),
            new RollSize("Raf etiketi", "Raf şeridi", "Raf 60×27", 60, 27),
            new RollSize("Raf etiketi", "Uzun raf şeridi", "Raf 80×22", 80, 22),
            new RollSize("Raf etiketi", "Raf, büyük yazı", "Raf 80×30", 80, 30),
            new RollSize("Raf etiketi", "Dik raf etiketi", "Raf 40×58", 40, 58),
            new RollSize("Raf etiketi", "Büyük raf etiketi", "Raf 70×50", 70, 50),
            new RollSize("Küçük etiket", "Takı, gözlük, küçük kutu", "Küçük 24×15", 24, 15),
            new RollSize("Küçük etiket", "Barkodlu mini etiket", "Küçük 25×25", 25, 25),
            new RollSize("Kargo ve koli", "Kargo etiketi", "Kargo 100×100", 100, 100),
            new RollSize("Kargo ve koli", "Kargo etiketi, uzun", "Kargo 100×150", 100, 150),
        };

        /// <summary>
        /// Arguments are columns, rows, cell width, cell height, top margin, left margin, gap X and
        /// gap Y. For the 24 sheet, 7 + 3×63.5 + 2×2.5 = 202.5 mm, which fits the 210 mm width.
        /// Sheets[0] is the sheet that default AppSettings match. The single-page entry is the
        /// whole 210×297 page with no margins.
        /// </summary>
        public static IReadOnlyList<SheetLayout> Sheets { get; } = new[]
        {
            new SheetLayout("A4 24'lü", 3, 8, 63.5, 33.9, 13, 7, 2.5, 0),
            new SheetLayout("A4 21'li", 3, 7, 63.5, 38.1, 15.2, 7.2, 2.5, 0),
            new SheetLayout("A4 27'li", 3, 9, 63.5, 29.6, 15.3, 7.2, 2.5, 0),
            new SheetLayout("A4 14'lü", 2, 7, 99.1, 38.1, 15.2, 4.7, 2.5, 0),
            new SheetLayout("A4 8'li", 2, 4, 99.1, 67.7, 13.1, 4.7, 2.5, 0),
            new SheetLayout("A4 40'lı", 4, 10, 48.5, 25.4, 21.5, 8, 0, 0),
            new SheetLayout("A4 48'li", 4, 12, 45.7, 21.2, 21.3, 9.9, 2.5, 0),
            new SheetLayout("A4 65'li", 5, 13, 38.1, 21.2, 10.7, 4.8, 2.5, 0),
            new SheetLayout("A4 tek sayfa", 1, 1, 210, 297, 0, 0, 0, 0),
        };

        /// <summary>
        /// Sizes within half a millimetre count as the same, so a 63.5×34 choice finds the
        /// 63.5×33.9 cell.
        /// </summary>
        public static bool SameSize(double w1, double h1, double w2, double h2)
            => Math.Abs(w1 - w2) < 0.5 && Math.Abs(h1 - h2) < 0.5;

        /// <summary>"63,5×33,9 mm".</summary>
        public static string SizeText(double widthMm, double heightMm) => Mm(widthMm) + "×" + Mm(heightMm) + " mm";

        /// <summary>At most one decimal, Turkish comma: 63.5 gives "63,5", 40 gives "40".</summary>
        public static string Mm(double value) => value.ToString("0.#", Tr);
    }
}
