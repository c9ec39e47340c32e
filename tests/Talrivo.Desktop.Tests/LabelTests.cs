/*
 * Tests ZPL output at 203 dpi, including a rotated label, the preset field layout of a long shelf
 * strip, seeding and defaults of label templates, the round trip of sheet settings, and sale
 * barcodes.
 */
using System.Collections.Generic;
using System.Linq;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Xunit;

namespace Talrivo.Desktop.Tests;

public class LabelTests
{
    public LabelTests() => TestData.FreshDb();

    /// <summary>
    /// Every template from this helper is a 40×30 mm label named "T".
    /// </summary>
    private static LabelTemplate Template(params LabelField[] fields) => new() { Name = "T", WidthMm = 40, HeightMm = 30, Fields = fields.ToList() };

    [Fact]
    public void Zpl_SampleLabel_UsesEan13ForValidCodesAndCode128Otherwise()
    {
        var template = Template(
            new LabelField { Kind = "barcode", X = 2, Y = 10, W = 30, H = 8 },
            new LabelField { Kind = "custom", Text = "İndirim ^50~", X = 1, Y = 1, W = 38, H = 6, Align = "center" },
            new LabelField { Kind = "domestic", X = 30, Y = 20, W = 8, H = 8 });
        var ean = new LabelItem { Barcode = "8691234567890", Name = "Süt", PriceKurus = 3250 };
        var other = new LabelItem { Barcode = "K00042", Name = "Simit", PriceKurus = 1000 };

        string zpl = Zpl.Build(new List<LabelItem> { ean, other }, template, 203);

        Assert.Equal(2, zpl.Split("^XA").Length - 1);
        // At 203 dpi, 40 mm is 40/25.4×203 ≈ 320 dots and 30 mm is ≈ 240 dots.
        Assert.Contains("^PW320^LL240", zpl);
        // The EAN-13 field carries only the first 12 digits, without the check digit; 64 dots is
        // about 8 mm, the field height.
        Assert.Contains("^BEN,64,N,N^FD869123456789^FS", zpl);
        // "K00042" is not a valid EAN-13, so it is printed as Code 128.
        Assert.Contains("^BCN,64,N,N,N^FDK00042^FS", zpl);
        // The ZPL control characters ^ and ~ in user text come out as spaces.
        Assert.Contains("^FDİndirim  50 ^FS", zpl);
        Assert.DoesNotContain("^GFA", zpl);
        // 304 dots is the 38 mm field width, centred.
        Assert.Contains("^FB304,1,0,C,0", zpl);
    }

    [Fact]
    public void Zpl_RotatedLabel_SwapsPageSizeAndTurnsFields()
    {
        var template = Template(new LabelField { Kind = "name", X = 0, Y = 0, W = 40, H = 10, FontSize = 9 });

        string zpl = Zpl.Build(new List<LabelItem> { LabelItem.Sample() }, template, 203, rotation: 90);

        // Rotating by 90 swaps the page: 240 dots wide and 320 long.
        Assert.Contains("^PW240^LL320", zpl);
        // 160 dots is 20 mm, the label's 30 mm height less the field's 10 mm. A 9-point font is
        // 9/72×203 ≈ 25 dots.
        Assert.Contains("^FO160,0^A0R,25,25", zpl);
        Assert.Contains("^FDÖrnek Ürün 500 g^FS", zpl);
    }

    [Fact]
    public void Layouts_LongShelfStrip_KeepsBothPriceRowsBelowTheNameAndOnTheLabel()
    {
        var fields = LabelLayouts.Fields(80, 22);
        var name = fields.Single(f => f.Kind == "name");

        foreach (var row in fields.Where(f => f.Kind is "oldPrice" or "price" or "note" or "date"))
        {
            // Each of these rows must start at or below the bottom of the name and end within the
            // 22 mm label height.
            Assert.True(row.Y >= name.Y + name.H, $"{row.Kind} at {row.Y} mm runs into the name");
            Assert.True(row.Y + row.H <= 22, $"{row.Kind} ends below the label");
        }
    }

    [Fact]
    public void Templates_SeededSavedDefaultedAndDeleted()
    {
        var seeded = LabelTemplateRepository.All();
        // A fresh database holds exactly these three templates, in this order.
        Assert.Equal(new[] { "Standart 40×30", "Raf 58×40", "A4 hücre 63×34" }, seeded.Select(t => t.Name));
        Assert.Equal("Standart 40×30", LabelTemplateRepository.Default().Name);

        // A request for 63.5×34 returns the seeded A4 template rather than creating a new one.
        var a4 = LabelTemplateRepository.FindOrCreate("A4 hücre 63,5×34", 63.5, 34);
        Assert.Equal(seeded[2].Id, a4.Id);
        // The name is taken but the size differs, so a new template gets the " (2)" suffix and is
        // filled with fields.
        var fresh = LabelTemplateRepository.FindOrCreate("Raf 58×40", 100, 150);
        Assert.Equal("Raf 58×40 (2)", fresh.Name);
        Assert.NotEmpty(fresh.Fields);

        LabelTemplateRepository.SetDefault(fresh.Id);
        Assert.Equal(fresh.Id, LabelTemplateRepository.Default().Id);
        LabelTemplateRepository.Delete(fresh.Id);
        // Deleting the default template makes the first seeded template the default again.
        Assert.Equal(seeded[0].Id, LabelTemplateRepository.Default().Id);
        Assert.Equal(3, LabelTemplateRepository.All().Count);
    }

    [Fact]
    public void Sheets_ApplyToThenMatches_AndDefaultsMatchThe24Sheet()
    {
        var defaults = new AppSettings();
        // Default settings match exactly one sheet, the 24 sheet.
        Assert.Equal("A4 24'lü", LabelSizes.Sheets.Single(s => s.Matches(defaults)).Title);

        var sheet = LabelSizes.Sheets.First(s => s.PerPage == 40);
        var settings = new AppSettings();
        sheet.ApplyTo(settings);
        Assert.True(sheet.Matches(settings));
        Assert.False(LabelSizes.Sheets[0].Matches(settings));
        // A 1 mm change is well past the 0.05 mm tolerance of Matches.
        settings.GridGapYmm += 1;
        Assert.False(sheet.Matches(settings));
        // The counts still read 4×10 = 40 after the gap change.
        Assert.Equal(40, SheetLayout.FromSettings(settings).PerPage);
        Assert.Equal("63,5×33,9 mm", LabelSizes.SizeText(63.5, 33.9));
    }

    [Fact]
    public void ReceiptCodes_SaleBarcodeRoundTrip()
    {
        string code = ReceiptCodes.SaleBarcode(42);

        // For 980000000042 the check digit is 7: odd positions 9+0+0+0+0+4 = 13, even positions
        // 3×(8+0+0+0+0+2) = 30, 43 in total, and (10 − 3) mod 10 = 7.
        Assert.Equal("9800000000427", code);
        Assert.True(ReceiptCodes.IsSaleBarcode(code));
        Assert.Equal(42, ReceiptCodes.SaleIdOf(code));
        Assert.False(ReceiptCodes.IsSaleBarcode("9800000000428"));
        Assert.False(ReceiptCodes.IsSaleBarcode("8690000000017"));
        Assert.True(Ean.IsValid("8691234567890"));
        // The check digit of 869000000001 works out to 2, not 7.
        Assert.False(Ean.IsValid("8690000000017"));
    }
}
