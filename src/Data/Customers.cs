/*
 * Plain data holders: a customer with a stored balance in kuruş, and a ledger entry linked to a
 * customer by CustomerId and, when SaleId is set, to one sale.
 */
namespace Talrivo.Desktop.Data;

public sealed class Customer {
    public long Id { get; set; }
    public long CreatedAt { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Note { get; set; } = "";
    public long BalanceKurus { get; set; }
}

public sealed class LedgerEntry {
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string Kind { get; set; } = "";
    public long? SaleId { get; set; }
    public long AmountKurus { get; set; }
    public string Note { get; set; } = "";
    public long CreatedAt { get; set; }
}
