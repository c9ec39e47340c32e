using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;
using Xunit;

namespace Talrivo.Desktop.Tests;

public class SaleTests
{
    private static readonly long Today = Fmt.DayStartMs(DateTime.Today), Tomorrow = Fmt.DayStartMs(DateTime.Today.AddDays(1));

    public SaleTests()
    {
        TestData.FreshDb();
        ProductRepository.Save(new Product { Barcode = "8690000000017", Name = "Süt", PriceKurus = 3000, Stock = 10, VatRate = 1 });
        ProductRepository.Save(new Product { Barcode = "8690000000024", Name = "Peynir", PriceKurus = 12000, Stock = 5, VatRate = 20 });
    }

    private static SaleLine Line(string barcode, int quantityMilli, long price, int vat = 1) => new()
    {
        Barcode = barcode, Name = barcode == "8690000000017" ? "Süt" : "Peynir", UnitPriceKurus = price,
        QuantityMilli = quantityMilli, LineTotalKurus = Fmt.LineTotal(price, quantityMilli), VatRate = vat,
    };

    private static SaleRecord Sale(string type, params SaleLine[] lines) => new() { PaymentType = type, Items = lines.ToList() };

    private static int Stock(string barcode) => ProductRepository.Find(barcode)!.Stock;

    [Fact]
    public void Checkout_EachPaymentType_MovesStockSummaryAndCredit()
    {
        var customer = CustomerRepository.Save(new Customer { Name = "Veresiyeci" });
        var cash = Sale(PaymentTypes.Cash, Line("8690000000017", 2000, 3000));
        cash.PaidKurus = 10000;
        cash.DiscountKurus = 500;
        var card = Sale(PaymentTypes.Card, Line("8690000000024", 1000, 12000, 20));
        var split = Sale(PaymentTypes.Split, Line("8690000000017", 1000, 3000), Line("8690000000024", 1000, 12000, 20));
        split.CardKurus = 10000;
        split.PaidKurus = 15000;
        var credit = Sale(PaymentTypes.Credit, Line("8690000000017", 3000, 3000));
        credit.CustomerId = customer.Id;
        credit.CustomerName = customer.Name;

        foreach (var sale in new[] { cash, card, split, credit })
        {
            var result = SaleService.Complete(sale, printReceipt: false);
            Assert.True(result.SaleId > 0);
            Assert.False(result.Duplicate);
            Assert.False(result.Printed);
        }

        Assert.Equal(5500, cash.TotalKurus);
        Assert.Equal(4, Stock("8690000000017"));
        Assert.Equal(3, Stock("8690000000024"));
        var day = SaleRepository.Summary(Today, Tomorrow);
        Assert.Equal(4, day.Count);
        Assert.Equal(5500 + 12000 + 15000 + 9000, day.TotalKurus);
        Assert.Equal(5500 + 5000, day.CashKurus);
        Assert.Equal(12000 + 10000, day.CardKurus);
        Assert.Equal(9000, day.CreditKurus);
        Assert.Equal(500, day.DiscountKurus);
        Assert.Equal(9000, CustomerRepository.Get(customer.Id)!.BalanceKurus);
        Assert.Equal(credit.Id, CustomerRepository.Ledger(customer.Id).Single().SaleId);
        Assert.Equal(5500 + 5000, CashRepository.Today().CashSalesKurus);

        var stored = SaleRepository.Get(split.Id)!;
        Assert.Equal(10000, stored.CardPartKurus);
        Assert.Equal(2, stored.Items.Count);
        Assert.Equal(credit.Id, SaleRepository.Last()!.Id);
        Assert.Equal(4, SaleRepository.Between(Today, Tomorrow).Count());
        Assert.Empty(SaleRepository.Between(Tomorrow, Tomorrow + 86400000));
        Assert.Equal("Peynir", SaleRepository.TopItems(Today, Tomorrow, 10).First().Name);

        // A credit return lowers the debt by its amount.
        SaleService.Complete(new SaleRecord
        {
            PaymentType = PaymentTypes.Credit, CustomerId = customer.Id, Note = SaleNotes.Return(credit.Id),
            Items = { Line("8690000000017", -1000, 3000) },
        }, printReceipt: false);
        Assert.Equal(6000, CustomerRepository.Get(customer.Id)!.BalanceKurus);
    }

    [Fact]
    public void Checkout_RepeatedClientSaleId_IsADuplicateThatChangesNothing()
    {
        SaleRecord Phone() => new() { PaymentType = PaymentTypes.Cash, Source = "phone", ClientSaleId = "phone-1", Items = { Line("8690000000017", 1000, 3000) } };

        var first = SaleService.Complete(Phone(), printReceipt: false);
        var again = SaleService.Complete(Phone(), printReceipt: false);

        Assert.True(again.Duplicate);
        Assert.Equal(first.SaleId, again.SaleId);
        Assert.Equal(9, Stock("8690000000017"));
        Assert.Single(SaleRepository.Between(Today, Tomorrow));
    }

    [Fact]
    public void Return_PartOfASplitSale_IsCountedBackAndRefundsTheCardFirst()
    {
        var split = Sale(PaymentTypes.Split, Line("8690000000017", 2000, 3000), Line("8690000000024", 1000, 12000, 20));
        split.CardKurus = 10000;
        SaleService.Complete(split, printReceipt: false);

        // As the return dialog builds it: negative lines, the card part up to what is left on the card.
        var back = new SaleRecord
        {
            PaymentType = PaymentTypes.Split, PaidKurus = -12000, CardKurus = -10000, Note = SaleNotes.Return(split.Id),
            Items = { Line("8690000000024", -1000, 12000, 20) },
        };
        SaleService.Complete(back, printReceipt: false);

        Assert.Equal(-12000, back.TotalKurus);
        Assert.Equal(-2000, back.CashPartKurus);
        Assert.Equal(5, Stock("8690000000024"));
        Assert.Equal(1000, SaleRepository.ReturnedQuantities(split.Id)["8690000000024\nPeynir"]);
        Assert.False(SaleRepository.ReturnedQuantities(split.Id).ContainsKey("8690000000017\nSüt"));
        Assert.Equal(10000, SaleRepository.CardRefunded(split.Id));
        var day = SaleRepository.Summary(Today, Tomorrow);
        Assert.Equal((1, 1, -12000L, 6000L), (day.Count, day.ReturnCount, day.ReturnKurus, day.TotalKurus));
        Assert.Equal((6000L, 0L), (day.CashKurus, day.CardKurus));
    }

    [Fact]
    public void Cancel_PutsStockAndDebtBack_AndLeavesTheSaleOutOfTotals()
    {
        var customer = CustomerRepository.Save(new Customer { Name = "Veresiyeci" });
        var credit = Sale(PaymentTypes.Credit, Line("8690000000017", 4000, 3000));
        credit.CustomerId = customer.Id;
        SaleService.Complete(credit, printReceipt: false);
        SaleService.Complete(Sale(PaymentTypes.Cash, Line("8690000000017", 1000, 3000)), printReceipt: false);
        Assert.Equal(12000, CustomerRepository.Get(customer.Id)!.BalanceKurus);

        SaleRepository.Cancel(credit.Id);
        SaleRepository.Cancel(credit.Id);

        Assert.True(SaleRepository.Get(credit.Id)!.Canceled);
        Assert.Equal(9, Stock("8690000000017"));
        Assert.Equal(0, CustomerRepository.Get(customer.Id)!.BalanceKurus);
        Assert.Empty(CustomerRepository.Ledger(customer.Id));
        Assert.Equal(3000, SaleRepository.Summary(Today, Tomorrow).TotalKurus);
    }

    [Fact]
    public void QuickButtons_AFavouriteTopSellerLeavesItsPlaceToTheNextSeller()
    {
        ProductRepository.SetFavorite("8690000000024", true);
        SaleService.Complete(Sale(PaymentTypes.Cash, Line("8690000000024", 3000, 12000, 20), Line("8690000000017", 1000, 3000)), printReceipt: false);

        Assert.Equal(new[] { "8690000000017" }, ProductRepository.Frequent(30, 1).Select(p => p.Barcode));
    }

    [Fact]
    public void ScanGuard_RefusesTheSameCodeWithinTheWindowOnly()
    {
        var settings = AppSettings.Current;
        settings.ScanRepeatMs = 300;
        Assert.True(ScanGuard.Accept("8690000000017"));
        Assert.False(ScanGuard.Accept("8690000000017"));
        Assert.True(ScanGuard.Accept("8690000000024"));
        Assert.True(ScanGuard.Accept("8690000000017"));
        Thread.Sleep(350);
        Assert.True(ScanGuard.Accept("8690000000017"));

        settings.ScanRepeatMs = 0;
        Assert.True(ScanGuard.Accept("8690000000017"));
        settings.ScanRepeatMs = 1500;
    }

    [Fact]
    public void Scan_WeightBarcode_GivesTheProductAndItsWeight()
    {
        ProductRepository.Save(new Product { Barcode = "2712345", Name = "Domates", Unit = "kg", PriceKurus = 4990 });

        var match = CatalogService.Resolve("2712345012503")!;
        Assert.Equal("Domates", match.Product.Name);
        Assert.Equal(1250, match.QuantityMilli);
        Assert.Null(CatalogService.Resolve("2712345000003"));
        Assert.Null(CatalogService.Resolve("3012345012503"));
        Assert.Equal(1000, CatalogService.Resolve(" 8690000000017 ")!.QuantityMilli);
    }

    [Fact]
    public void Receipt_ShowsShopHeaderVatAndSplitPayment()
    {
        var settings = AppSettings.Current.Copy();
        AppSettings.Current.ShopName = "Köşe Bakkal";
        AppSettings.Current.ShopPhone = "0212 000 00 00";
        settings.ReceiptFooter = "İyi günler";
        var sale = Sale(PaymentTypes.Split, Line("8690000000017", 2000, 3000), Line("8690000000024", 1000, 12000, 20));
        sale.CardKurus = 10000;
        sale.PaidKurus = 20000;
        SaleService.Complete(sale, printReceipt: false);

        List<ReceiptLine> lines = ReceiptPrinter.Build(sale, settings);
        AppSettings.Current.ShopName = AppSettings.Current.ShopPhone = "";

        Assert.Equal("Köşe Bakkal", lines[1].Left);
        Assert.Contains(lines, l => l.Left == "Tel 0212 000 00 00");
        Assert.Contains(lines, l => l.Left == "KDV %1  59,41" && l.Right == "0,59");
        Assert.Contains(lines, l => l.Left == "KDV %20  100,00" && l.Right == "20,00");
        Assert.Contains(lines, l => l.Left == "KART" && l.Right == Fmt.Tl(10000));
        Assert.Contains(lines, l => l.Left == "NAKİT" && l.Right == Fmt.Tl(10000));
        Assert.Contains(lines, l => l.Left == "PARA ÜSTÜ" && l.Right == Fmt.Tl(2000));
        Assert.Contains(lines, l => l.Left == "İyi günler");
    }
}
