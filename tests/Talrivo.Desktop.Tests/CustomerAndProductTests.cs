/*
 * Tests the customer credit ledger and its cash drawer moves, customer deletion, product extra
 * barcodes, the next internal K code, and the order of favourites. Each test runs on a fresh
 * database.
 */
using System.Linq;
using Talrivo.Desktop.Data;
using Xunit;

namespace Talrivo.Desktop.Tests;

public class CustomerAndProductTests
{
    /// <summary>
    /// xUnit creates a new instance for each Fact, so each test gets its own empty database.
    /// </summary>
    public CustomerAndProductTests() => TestData.FreshDb();

    [Fact]
    public void Credit_DebtThenCashPayment_LeavesBalanceLedgerAndDrawerMove()
    {
        var customer = CustomerRepository.Save(new Customer { Name = "Ahmet Yılmaz", Phone = "0532 000 00 00" });
        CustomerRepository.AddDebt(customer.Id, 24550, "");
        CustomerRepository.AddPayment(customer, 10000, cash: true, "");

        // 24550 − 10000 = 14550 kuruş is still owed.
        Assert.Equal(14550, CustomerRepository.Get(customer.Id)!.BalanceKurus);
        var ledger = CustomerRepository.Ledger(customer.Id);
        // The ledger lists the newest entry first, and a payment is stored as a negative amount.
        Assert.Equal(new[] { -10000L, 24550L }, ledger.Select(e => e.AmountKurus));
        Assert.Equal(new[] { "payment", "debt" }, ledger.Select(e => e.Kind));
        // Only a cash payment creates a drawer move: one "collect" entry for 10000.
        var move = Assert.Single(CashRepository.TodayMoves());
        Assert.Equal("collect", move.Kind);
        Assert.Equal(10000, CashRepository.Today().CollectKurus);
    }

    [Fact]
    public void Credit_CardPaymentAndZeroAmount_LeaveTheDrawerAlone()
    {
        var customer = CustomerRepository.Save(new Customer { Name = "Ayşe Demir" });
        CustomerRepository.AddDebt(customer.Id, 5000, "");
        CustomerRepository.AddPayment(customer, 2000, cash: false, "");
        // Neither the card payment nor the zero cash payment touches the drawer; the balance is
        // 5000 − 2000 − 0 = 3000.
        CustomerRepository.AddPayment(customer, 0, cash: true, "");

        Assert.Equal(3000, CustomerRepository.Get(customer.Id)!.BalanceKurus);
        Assert.Empty(CashRepository.TodayMoves());
    }

    [Fact]
    public void Credit_DeletingACustomer_RemovesItsLedger()
    {
        var customer = CustomerRepository.Save(new Customer { Name = "Silinecek" });
        CustomerRepository.AddDebt(customer.Id, 1000, "");
        CustomerRepository.Delete(customer.Id);

        Assert.Null(CustomerRepository.Get(customer.Id));
        Assert.Empty(CustomerRepository.Ledger(customer.Id));
        // With the only customer deleted, no debt remains in the total.
        Assert.Equal(0, CustomerRepository.TotalBalance());
    }

    [Fact]
    public void Products_ExtraBarcodes_FindTheProductAndSearchReachesThem()
    {
        // The extra list mixes a padded code, a copy of the main barcode and an empty string.
        ProductRepository.Save(new Product
        {
            Barcode = "8690000000017", Name = "Süt 1 L", PriceKurus = 3250,
            ExtraBarcodes = { "1111", " 2222 ", "8690000000017", "" },
        });

        Assert.Equal("Süt 1 L", ProductRepository.Find("1111")!.Name);
        // Saved extras are trimmed, with the blank entry and the copy of the main barcode dropped,
        // leaving "1111" and "2222".
        Assert.Equal(new[] { "1111", "2222" }, ProductRepository.Find("2222")!.ExtraBarcodes);
        // A partial code matches through the extra barcodes, not only through the name.
        Assert.Single(ProductRepository.Search("222"));
        Assert.Single(ProductRepository.Search("Süt"));
        Assert.Null(ProductRepository.Find("3333"));
    }

    [Fact]
    public void Products_NextInternalCode_FollowsTheLargestKCode()
    {
        // On an empty database the first code is K00001.
        Assert.Equal("K00001", ProductRepository.NextInternalCode());
        ProductRepository.Save(new Product { Barcode = "K00007", Name = "Simit" });
        ProductRepository.Save(new Product { Barcode = "K00041", Name = "Ekmek" });
        ProductRepository.Save(new Product { Barcode = "KABCDE", Name = "Kod değil" });

        // The largest numeric K code is 41, so the next one is 42. "KABCDE" has no number and is
        // ignored.
        Assert.Equal("K00042", ProductRepository.NextInternalCode());
    }

    [Fact]
    public void Products_Favourites_KeepTheirOrder()
    {
        foreach (var (code, name) in new[] { ("K00001", "Ekmek"), ("K00002", "Simit"), ("K00003", "Ayran") })
            ProductRepository.Save(new Product { Barcode = code, Name = name, IsFavorite = true });
        Assert.Equal(new[] { "K00001", "K00002", "K00003" }, ProductRepository.Favorites().Select(p => p.Barcode));

        // After the custom order is set, turning K00001 off and back on moves it to the end.
        ProductRepository.SetFavoriteOrder(new[] { "K00003", "K00001", "K00002" });
        ProductRepository.SetFavorite("K00001", false);
        ProductRepository.SetFavorite("K00001", true);

        Assert.Equal(new[] { "K00003", "K00002", "K00001" }, ProductRepository.Favorites().Select(p => p.Barcode));
    }
}
