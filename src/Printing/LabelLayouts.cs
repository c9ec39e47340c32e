/*
 * Builds default label layouts in millimetres. Fields picks one of five layouts from the label's
 * size and aspect ratio. Each layout cuts the inner area into boxes, mostly top to bottom with
 * Stack, and turns each box into a LabelField. Font sizes come from box height, sometimes also
 * width, and are capped per field kind. Head, Foot and SideColumn add the shared banner, seal,
 * note and date groups. Rescale instead keeps an existing template's boxes and stretches them to a
 * new size.
 */
using System;
using System.Collections.Generic;

namespace Talrivo.Desktop.Printing
{
    /// <summary>
    /// Default layouts per label format and how to adapt one to a different physical size.
    /// </summary>
    public static class LabelLayouts
    {
        /// <summary>
        /// Millimetres of line height taken by one point of font size.
        /// </summary>
        private const double MmPerPtLine = 0.5;

        /// <summary>
        /// Fields come from Fields, so a new template gets the default layout for its size.
        /// </summary>
        public static LabelTemplate Create(string name, double widthMm, double heightMm) => new LabelTemplate
        {
            Name = name,
            WidthMm = widthMm,
            HeightMm = heightMm,
            Fields = Fields(widthMm, heightMm),
        };

        /// <summary>
        /// Picks a layout for the label's size. Each shape keeps to what it can carry; the smallest label
        /// centres a single column.
        /// </summary>
        public static List<LabelField> Fields(double w, double h)
        {
            // Labels whose shorter side is under 18 mm get a 0.8 mm margin instead of 1.2 mm; b is
            // the inner area inside that margin.
            double margin = Math.Min(w, h) >= 18 ? 1.2 : 0.8;
            var b = new Box(margin, margin, w - 2 * margin, h - 2 * margin);
            double aspect = w / h;

            // Order matters: tiny sizes win first, then wide shapes, then height decides. So
            // 40x25, with aspect 1.6 and height under 26, goes to Small, while 80x22 reaches Wide
            // before the height test.
            if (h < 15 || w < 22) return Tiny(b);
            if (aspect >= 2.2) return Wide(b);        // 60x27, 80x22
            if (h < 26) return Small(b);
            if (h < 45 || aspect >= 1.35) return Medium(b);   // 50x40, 60x40, 70x50, 58x38
            return Tall(b);                            // 40x58
        }

        /// <summary>
        /// Rescales an existing template to a different physical size, keeping its own layout: every box
        /// follows its own axis and text follows the limiting ratio.
        /// </summary>
        public static void Rescale(LabelTemplate template, double widthMm, double heightMm)
        {
            // Each axis scales on its own; fonts use the smaller ratio. Rescaling 50x40 to 100x40
            // gives scaleX 2 and scaleY 1, so boxes double in width and a 10 pt field stays 10 pt.
            double scaleX = widthMm / template.WidthMm;
            double scaleY = heightMm / template.HeightMm;
            double scale = Math.Min(scaleX, scaleY);
            foreach (var f in template.Fields)
            {
                f.X = Round(f.X * scaleX);
                f.W = Round(f.W * scaleX);
                f.Y = Round(f.Y * scaleY);
                f.H = Round(f.H * scaleY);
                // Like Font, the result is rounded to half points with a floor of 3.
                f.FontSize = Math.Max(3, Math.Round(f.FontSize * scale * 2) / 2);
            }

            // The new size is stored so that a later Rescale measures its ratios from it.
            template.WidthMm = widthMm;
            template.HeightMm = heightMm;
        }

        private static List<LabelField> Tiny(Box b)
        {
            // Under 7 mm of inner height only the price is placed; a 20x8 label has 6.4 mm inside
            // and gets the price alone.
            if (b.H < 7)
                return new List<LabelField> { Price(b.X, b.Y, b.W, b.H, "center") };

            // Otherwise the name takes the top 40% with a 10 pt cap, and the price takes the rest.
            double nameH = b.H * 0.4;
            return new List<LabelField>
            {
                Name(b.X, b.Y, b.W, nameH, "center", 10),
                Price(b.X, b.Y + nameH, b.W, b.H - nameH, "center"),
            };
        }
        private static List<LabelField> Small(Box b)
        {
            // Inner widths under 26 mm fall back to the tiny layout.
            if (b.W < 26)
                return Tiny(b);

            var stack = new Stack(b);
            var fields = new List<LabelField>();
            bool tall = b.H >= 15;
            if (tall)
            {
                // The header is 22% of inner height held between 4.2 and 6.5 mm; the seal appears
                // only from 30 mm width.
                fields.AddRange(Head(stack.TakeMm(Clamp(b.H * 0.22, 4.2, 6.5)), b.W >= 30));
                stack.TakeMm(0.3);
            }

            bool withFoot = b.H >= 18;
            // Take shares are fractions of the whole inner height, not of what remains.
            fields.Add(Name(stack.Take(0.19), "center", 11));
            // Without a footer the price gets 36% instead of 30%.
            fields.Add(Price(stack.Take(withFoot ? 0.3 : 0.36), "center"));
            if (withFoot)
                fields.AddRange(Foot(stack.TakeMm(Clamp(b.H * 0.18, 3.4, 5)), false));

            // The barcode fills what remains; Rest gives zero height once the strips overrun, but
            // the bar height below is still at least 2.5 mm.
            Box rest = stack.Rest();
            double barW = Math.Min(b.W * 0.92, 50);
            double digitsH = Math.Min(2.6, rest.H * 0.28);
            double barH = Math.Max(2.5, rest.H - digitsH);
            double barX = b.X + (b.W - barW) / 2;
            fields.Add(Barcode(barX, rest.Y, barW, barH));
            // The digits line is added only if at least 1.5 mm remain under the bar.
            if (rest.H - barH >= 1.5)
                fields.Add(Text(FieldKinds.BarcodeText, new Box(barX, rest.Y + barH, barW, rest.H - barH), 6.5, "center"));

            return fields;
        }

        private static List<LabelField> Medium(Box b)
        {
            // For example, a 50x40 label is 47.6 mm wide inside, so it takes the side layout.
            bool side = b.W >= 46;
            var stack = new Stack(b);
            var fields = new List<LabelField>();
            fields.AddRange(Head(stack.TakeMm(Clamp(b.H * 0.22, 5.2, 8)), b.W >= 32));
            stack.TakeMm(0.35);

            // The side layout puts the name left with a 14 pt cap; the narrow one centres it with
            // an 11 pt cap.
            fields.Add(Name(stack.Take(side ? 0.16 : 0.14), side ? "left" : "center", side ? 14 : 11));

            var priceBand = stack.Take(side ? 0.33 : 0.3);
            if (side)
            {
                // Old price small at left, current price large at right.
                double oldW = priceBand.W * 0.32;
                // The old price sits in the middle 60% of the band's height.
                fields.Add(OldPrice(priceBand.X, priceBand.Y + priceBand.H * 0.2, oldW, priceBand.H * 0.6, "left"));
                fields.Add(Price(priceBand.X + oldW, priceBand.Y, priceBand.W - oldW, priceBand.H, "right"));
            }
            else
            {
                fields.Add(Price(priceBand, "center"));
            }

            Box rest = stack.Rest();
            if (side)
            {
                // The barcode takes 60% of the width up to 48 mm; the side column gets the rest
                // after a 1 mm gap.
                double barW = Math.Min(rest.W * 0.6, 48);
                double digitsH = Clamp(rest.H * 0.2, 2.4, 3.4);
                fields.Add(Barcode(rest.X, rest.Y, barW, rest.H - digitsH));
                fields.Add(Text(FieldKinds.BarcodeText, new Box(rest.X, rest.Y + rest.H - digitsH, barW, digitsH), 8, "center"));
                fields.AddRange(SideColumn(new Box(rest.X + barW + 1, rest.Y, rest.W - barW - 1, rest.H), "right"));
            }
            else
            {
                // The note height comes from the full inner height, held between 3.8 and 5 mm.
                var note = new Box(rest.X, rest.Y, rest.W, Clamp(b.H * 0.16, 3.8, 5));
                fields.Add(Slogan(note, "center"));
                double top = note.Y + note.H + 0.3;
                var below = new Box(rest.X, top, rest.W, rest.Y + rest.H - top);
                double barW = Math.Min(below.W * 0.94, 46);
                double barX = below.X + (below.W - barW) / 2;
                double digitsH = Clamp(below.H * 0.3, 2, 3);
                fields.Add(Barcode(barX, below.Y, barW, below.H - digitsH));
                fields.Add(Text(FieldKinds.BarcodeText, new Box(barX, below.Y + below.H - digitsH, barW, digitsH), 7, "center"));
            }

            return fields;
        }

        private static List<LabelField> Tall(Box b)
        {
            // From 36 mm of inner width an old-price row is added, and the price share drops from
            // 0.3 to 0.25.
            bool side = b.W >= 36;
            var stack = new Stack(b);
            var fields = new List<LabelField>();
            fields.AddRange(Head(stack.TakeMm(Clamp(b.H * 0.14, 5.5, 9)), b.W >= 32));
            stack.TakeMm(0.5);

            fields.Add(Name(stack.Take(0.17), "center", 26));
            if (side) fields.Add(OldPrice(stack.Take(0.08), "center"));
            fields.Add(Price(stack.Take(side ? 0.25 : 0.3), "center"));

            Box rest = stack.Rest();
            // The barcode column is 62% of the width, and its height is at most 60% of that width.
            double mainW = rest.W * 0.62;
            double digitsH = Clamp(rest.H * 0.14, 2.5, 5);
            double barH = Math.Min(rest.H - digitsH, mainW * 0.6);
            // Y is set so the bar sits directly on the digits line at the bottom of the area.
            fields.Add(Barcode(rest.X, rest.Y + rest.H - digitsH - barH, mainW, barH));
            fields.Add(Text(FieldKinds.BarcodeText, new Box(rest.X, rest.Y + rest.H - digitsH, mainW, digitsH), 10, "center"));

            fields.AddRange(SideColumn(new Box(rest.X + mainW + 1.5, rest.Y, rest.W - mainW - 1.5, rest.H), "center"));
            return fields;
        }

        private static List<LabelField> Wide(Box b)
        {
            var fields = new List<LabelField>();
            // Wide labels always get the seal; the header is 29% of height held between 6.8 and 9
            // mm.
            double badgeH = Clamp(b.H * 0.29, 6.8, 9);
            fields.AddRange(Head(new Box(b.X, b.Y, b.W, badgeH), true));

            // The barcode takes what is left once the name and both price rows fit.
            double nameH = Clamp(b.H * 0.125, 3.2, 4.2);
            fields.Add(Name(b.X, b.Y + badgeH + 0.3, b.W, nameH, "left", 14));
            // The barcode would start under the name, after gaps of 0.3 and 0.25 mm.
            double barY = b.Y + badgeH + 0.3 + nameH + 0.25;

            double priceH = Clamp(b.H * 0.17, 4.4, 5.4);
            double pairH = Clamp(b.H * 0.25, 6.4, 8);
            // The bar gets the height left after the price pair, the bottom row and a 0.35 mm gap.
            // For 60x27: 24.6 − 10.884 − 6.4 − 4.4 − 0.35 ≈ 2.57 mm.
            double barH = b.Y + b.H - barY - pairH - priceH - 0.35;
            if (barH < 4.6)
            {
                // The pair row gives up the shortfall, down to 5.8 mm. For 60x27 the bar then
                // becomes about 3.17 mm, so no barcode field is added.
                pairH = Math.Max(5.8, pairH - (4.6 - barH));
                barH = b.Y + b.H - barY - pairH - priceH - 0.35;
            }
            // Below 3.2 mm the barcode is omitted entirely. Where even the name and both price rows
            // do not fit (80x22), the two price rows shrink alike until they start below the name.
            if (barH >= 3.2)
                fields.Add(Barcode(b.X, barY, b.W, barH));
            else if (barH < 0)
            {
                // A negative bar height is an overrun, and both rows shrink by the same factor to
                // absorb it. For 80x22, barH is −1.5 after the step above, so fit = 8.7 / 10.2 ≈
                // 0.853, giving a pair row of about 4.95 mm and a bottom row of about 3.75 mm.
                double fit = (pairH + priceH + barH) / (pairH + priceH);
                pairH *= fit;
                priceH *= fit;
            }

            // The pair row sits above the bottom row with a 0.2 mm gap between them.
            double pairY = b.Y + b.H - priceH - pairH - 0.2;
            double oldW = b.W * 0.4;
            fields.Add(OldPrice(b.X, pairY, oldW, pairH, "left"));
            fields.Add(Price(b.X + oldW, pairY, b.W - oldW, pairH, "right"));

            double rowY = b.Y + b.H - priceH;
            // The bottom row splits 58% to the note on the left and 42% to the date on the right.
            fields.Add(Slogan(new Box(b.X, rowY, b.W * 0.58, priceH), "left"));
            fields.Add(Text(FieldKinds.Date, new Box(b.X + b.W * 0.58, rowY, b.W * 0.42, priceH), 14, "right"));

            return fields;
        }

        /// <summary>
        /// Ribbon across the top, with an inverted seal at its right end when one is wanted.
        /// </summary>
        private static IEnumerable<LabelField> Head(Box bar, bool withBadge)
        {
            if (!withBadge)
            {
                // Without a seal, the banner spans the whole bar.
                yield return Banner(bar);
                yield break;
            }

            // Bars 60 mm or wider give the seal 40% of the width held between 24 and 34 mm;
            // narrower bars give it 34% held between 13 and 20 mm. The banner stops 0.3 mm short
            // of it.
            double badgeW = bar.W >= 60 ? Clamp(bar.W * 0.4, 24, 34) : Clamp(bar.W * 0.34, 13, 20);
            yield return Banner(new Box(bar.X, bar.Y, bar.W - badgeW - 0.3, bar.H));
            var badge = Badge(new Box(bar.X + bar.W - badgeW, bar.Y, badgeW, bar.H));
            // Badge does not set Invert, so it is set here; Banner sets it itself.
            badge.Invert = true;
            yield return badge;
        }

        private static IEnumerable<LabelField> Foot(Box f, bool date)
        {
            // The seal is at most 42% of the width and 4.6 times the height.
            double badgeW = Math.Min(f.W * 0.42, f.H * 4.6);
            yield return Badge(new Box(f.X, f.Y, badgeW, f.H));
            double restX = f.X + badgeW + 0.6, restW = f.W - badgeW - 0.6;
            if (!date)
            {
                yield return Slogan(new Box(restX, f.Y, restW, f.H), "right");
                yield break;
            }

            // The dated variant splits the rest 54% to the note and 46% to the date.
            yield return Slogan(new Box(restX, f.Y, restW * 0.54, f.H), "center");
            yield return Text(FieldKinds.Date, new Box(restX + restW * 0.54, f.Y, restW * 0.46, f.H), 9, "right");
        }

        /// <summary>
        /// A seal over a note over the date, in the column beside the barcode.
        /// </summary>
        private static IEnumerable<LabelField> SideColumn(Box c, string align)
        {
            // For a 20 mm column: seal 8.4 mm, note 6.38 mm, date 5.22 mm.
            double badgeH = c.H * 0.42, noteH = (c.H - badgeH) * 0.55;
            yield return Badge(new Box(c.X, c.Y, c.W, badgeH));
            yield return Slogan(new Box(c.X, c.Y + badgeH, c.W, noteH), align);
            yield return Text(FieldKinds.Date, new Box(c.X, c.Y + badgeH + noteH, c.W, c.H - badgeH - noteH), 10, align);
        }

        private static LabelField Name(Box b, string align, double max) => Name(b.X, b.Y, b.W, b.H, align, max);
        /// <summary>
        /// Font is the height divided by 0.5 mm per point, so a 5 mm box gives 10 pt before the
        /// cap.
        /// </summary>
        private static LabelField Name(double x, double y, double w, double h, string align, double max) => new LabelField
        {
            Kind = FieldKinds.Name, X = Round(x), Y = Round(y), W = Round(w), H = Round(h),
            FontSize = Font(h / MmPerPtLine, max), Bold = true, Align = align,
        };

        private static LabelField Price(Box b, string align) => Price(b.X, b.Y, b.W, b.H, align);
        /// <summary>
        /// The limit is the smaller of the height-based and width-based sizes. A 10 mm by 30 mm box
        /// gives 22.2 and 16.2, so 16 pt.
        /// </summary>
        private static LabelField Price(double x, double y, double w, double h, string align) => new LabelField
        {
            Kind = FieldKinds.Price, X = Round(x), Y = Round(y), W = Round(w), H = Round(h),
            FontSize = Font(Math.Min(h / 0.45, w / 1.85), 120), Bold = true, Align = align,
        };

        private static LabelField OldPrice(Box b, string align) => OldPrice(b.X, b.Y, b.W, b.H, align);
        /// <summary>
        /// Same rule as Price with other factors and a 36 pt cap.
        /// </summary>
        private static LabelField OldPrice(double x, double y, double w, double h, string align) => new LabelField
        {
            Kind = FieldKinds.OldPrice, X = Round(x), Y = Round(y), W = Round(w), H = Round(h),
            FontSize = Font(Math.Min(h / 0.4, w / 1.9), 36), Bold = true, Align = align,
        };

        /// <summary>
        /// No font size is set for the barcode.
        /// </summary>
        private static LabelField Barcode(double x, double y, double w, double h) => new LabelField
        {
            Kind = FieldKinds.Barcode, X = Round(x), Y = Round(y), W = Round(w), H = Round(h),
        };

        /// <summary>
        /// The banner is always centred and inverted, with its font from height / 0.36 capped at
        /// 28.
        /// </summary>
        private static LabelField Banner(Box b) => new LabelField
        {
            Kind = FieldKinds.Market, X = Round(b.X), Y = Round(b.Y), W = Round(b.W), H = Round(b.H),
            FontSize = Font(b.H / 0.36, 28), Bold = true, Align = "center", Invert = true,
        };

        /// <summary>
        /// No font size is set for the seal.
        /// </summary>
        private static LabelField Badge(Box b) => new LabelField
        {
            Kind = FieldKinds.Domestic, X = Round(b.X), Y = Round(b.Y), W = Round(b.W), H = Round(b.H),
            Bold = true, Align = "center",
        };

        private static LabelField Slogan(Box b, string align) => new LabelField
        {
            Kind = FieldKinds.Note, X = Round(b.X), Y = Round(b.Y), W = Round(b.W), H = Round(b.H),
            FontSize = Font(b.H / 0.38, 18), Bold = true, Align = align,
        };

        private static LabelField Text(string kind, Box b, double max, string align) => new LabelField
        {
            Kind = kind, X = Round(b.X), Y = Round(b.Y), W = Round(b.W), H = Round(b.H),
            FontSize = Font(b.H / MmPerPtLine, max), Align = align,
        };

        /// <summary>
        /// The size is capped, rounded to a half point, then floored at 3: 7.3 becomes 7.5 and 2
        /// becomes 3. Math.Round rounds midpoints to even, so 7.25 becomes 7.0.
        /// </summary>
        private static double Font(double pt, double max) => Math.Max(3, Math.Round(Math.Min(pt, max) * 2) / 2);
        /// <summary>
        /// Rounds to 0.1 mm: 12.34 becomes 12.3.
        /// </summary>
        private static double Round(double mm) => Math.Round(mm * 10) / 10;
        private static double Clamp(double v, double min, double max) => Math.Max(min, Math.Min(max, v));

        private sealed class Box
        {
            public Box(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
            public double X { get; }
            public double Y { get; }
            public double W { get; }
            public double H { get; }
        }

        /// <summary>
        /// Cuts full-width strips from the top of an area in call order. Nothing stops the strips
        /// from running past the bottom of the area; only Rest clamps the remaining height to zero.
        /// </summary>
        private sealed class Stack
        {
            private readonly Box _area;
            private double _used;
            public Stack(Box area) => _area = area;
            public Box Take(double share) => TakeMm(_area.H * share);
            public Box TakeMm(double h)
            {
                var b = new Box(_area.X, _area.Y + _used, _area.W, h);
                _used += h;
                return b;
            }
            public Box Rest() => new Box(_area.X, _area.Y + _used, _area.W, Math.Max(0, _area.H - _used));
        }
    }
}
