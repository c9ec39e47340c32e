using Talrivo.Desktop.Data;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views
{
    /// <summary>Satış kaydı satırı — DataGrid için birleştirilmiş gösterim.</summary>
    public sealed class SaleRow
    {
        public SaleRow(SaleRecord s) => Sale = s;

        public SaleRecord Sale { get; }

        // ID kolonunu sıralamak için; rakamı metin değil sayı gibi sıralatmak için ayrı alan.
        public long Id => Sale.Id;
        public string Time => Fmt.Local(Sale.CreatedAt).ToString("HH:mm");
        /// <summary>
        /// Only the exact source value "phone" shows the device name; any other source is shown as
        /// the register.
        /// </summary>
        public string SourceText => Sale.Source == "phone" ? "Telefon · " + Sale.DeviceName : "Kasa";
        public string Payment => PaymentTypes.Label(Sale.PaymentType);
        public string Total => Fmt.Tl(Sale.TotalKurus);

        /// <summary>Satırın durumu — iptal > iade > indirim > normal.</summary>
        public string State => Sale.Canceled ? "İptal"
            : Sale.TotalKurus < 0 ? "İade"
            : Sale.DiscountKurus > 0 ? "İndirimli"
            : "";
    }
}
