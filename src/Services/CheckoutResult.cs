/*
 * Plain data holder for a checkout's sale id, duplicate flag and print outcome.
 */
namespace Talrivo.Desktop.Services;

public sealed class CheckoutResult
{
    public long SaleId { get; set; }
    public bool Duplicate { get; set; }
    public bool Printed { get; set; }
    public string? PrintError { get; set; }
}
