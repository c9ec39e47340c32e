using System;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;

namespace Talrivo.Desktop.Services;

/// <summary>Kasadan, telefondan ve iadeden gelen satışı tek yoldan kaydeder.</summary>
public static class SaleService
{
    /// <summary>
    /// Stores the sale, its lines, the stock moves and, for credit, the customer's ledger row in one
    /// transaction. A ClientSaleId already stored is a duplicate: nothing changes and the stored id
    /// comes back. The receipt is printed after the commit; a printer failure is reported, never
    /// undoes the sale.
    /// </summary>
    public static CheckoutResult Complete(SaleRecord record, bool printReceipt)
    {
        record.TotalKurus = record.ItemsKurus - record.DiscountKurus;
        if (record.CreatedAt == 0) record.CreatedAt = Db.Now();

        using (var c = Db.Open())
        using (var tx = c.BeginTransaction())
        {
            if (record.ClientSaleId != null)
            {
                using var find = Db.Command(c, "SELECT id FROM sales WHERE clientSaleId = $c", ("$c", record.ClientSaleId));
                if (find.ExecuteScalar() is long existing)
                    return new CheckoutResult { SaleId = existing, Duplicate = true };
            }

            Db.Exec(c, @"INSERT INTO sales (createdAt, totalKurus, paymentType, paidKurus, source, deviceName, clientSaleId,
    customerId, customerName, discountKurus, note, cardKurus)
VALUES ($at, $total, $type, $paid, $source, $device, $client, $customer, $customerName, $discount, $note, $card)",
                ("$at", record.CreatedAt), ("$total", record.TotalKurus), ("$type", record.PaymentType),
                ("$paid", record.PaidKurus), ("$source", record.Source), ("$device", record.DeviceName!),
                ("$client", record.ClientSaleId!), ("$customer", record.CustomerId!), ("$customerName", record.CustomerName!),
                ("$discount", record.DiscountKurus), ("$note", record.Note!), ("$card", record.CardKurus));
            using (var last = Db.Command(c, "SELECT last_insert_rowid()"))
                record.Id = Convert.ToInt64(last.ExecuteScalar());

            foreach (var line in record.Items)
            {
                Db.Exec(c, @"INSERT INTO sale_items (saleId, barcode, name, unit, unitPriceKurus, quantityMilli, lineTotalKurus, vatRate)
VALUES ($s, $b, $n, $u, $p, $q, $t, $v)",
                    ("$s", record.Id), ("$b", line.Barcode), ("$n", line.Name), ("$u", line.Unit),
                    ("$p", line.UnitPriceKurus), ("$q", line.QuantityMilli), ("$t", line.LineTotalKurus), ("$v", line.VatRate));
                // A sale takes stock out; a return's negative quantity puts it back.
                ProductRepository.AdjustStock(c, line.Barcode, -SaleRepository.StockUnits(line.QuantityMilli));
            }

            // Credit raises the customer's debt; a credit return (negative total) lowers it.
            if (record.PaymentType == PaymentTypes.Credit && record.CustomerId is long customerId)
            {
                bool isReturn = record.TotalKurus < 0;
                CustomerRepository.AddLedger(c, customerId, record.Id, isReturn ? "return" : "sale", record.TotalKurus,
                    (isReturn ? "İade #" : "Satış #") + record.Id);
            }
            tx.Commit();
        }

        SaleRepository.RaiseChanged();
        ProductRepository.RaiseChanged();
        CustomerRepository.RaiseChanged();

        var result = new CheckoutResult { SaleId = record.Id };
        if (printReceipt)
        {
            try
            {
                ReceiptPrinter.Print(record, AppSettings.Current.CashDrawerKick);
                result.Printed = true;
            }
            catch (Exception ex)
            {
                result.PrintError = ex.Message;
            }
        }
        return result;
    }
}
