/*
 * Drives the customer screen. A searchable grid of customers feeds a detail pane showing the
 * balance and recent ledger entries, and buttons open the CustomerDialogs or print a statement.
 * Refresh is the single rebuild path: it reloads rows from CustomerRepository.Search, reselects
 * the remembered customer, updates the footer and redraws the detail pane. Refresh runs on load,
 * on becoming visible, after dialogs that change data, 250 ms after typing stops, and whenever
 * CustomerRepository raises Changed. CustomerRow and LedgerRow give the grids preformatted text.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>
/// Formatting happens on each get from the wrapped Customer, so the text reflects that object's
/// current values.
/// </summary>
public sealed class CustomerRow(Customer c)
{
    public Customer Customer { get; } = c;
    public string Name => Customer.Name;
    public string Phone => Customer.Phone;
    public string BalanceText => Fmt.Tl(Customer.BalanceKurus);
    /// <summary>
    /// Only a positive balance counts as debt; zero or negative balances are excluded from the
    /// footer's debtor count.
    /// </summary>
    public bool HasDebt => Customer.BalanceKurus > 0;
}

public sealed class LedgerRow(LedgerEntry e)
{
    public LedgerEntry Entry { get; } = e;
    public string Date => Fmt.Local(Entry.CreatedAt).ToString("dd.MM.yy HH:mm");
    public string Text => Entry.Note;
    /// <summary>
    /// Positive amounts get an explicit plus sign; zero and negative amounts get no added prefix.
    /// </summary>
    public string Amount => (Entry.AmountKurus > 0 ? "+" : "") + Fmt.Tl(Entry.AmountKurus);
}

public partial class CustomersView : UserControl
{
    /// <summary>
    /// The selection is remembered by Id because every Refresh creates new row objects that would
    /// not match the old selected object.
    /// </summary>
    private long? _selectedId;
    private readonly System.Windows.Threading.DispatcherTimer _searchDelay = new()
    {
        Interval = System.TimeSpan.FromMilliseconds(250)
    };

    public CustomersView()
    {
        InitializeComponent();
        // OnSearchChanged restarts the timer on each keystroke, so Refresh runs once, 250 ms after
        // the last change; stopping in the tick keeps the timer from repeating.
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); Refresh(); };
        // Refresh is queued on this view's dispatcher rather than run inside the event, so the
        // grids are only touched from the UI thread.
        CustomerRepository.Changed += () => Dispatcher.BeginInvoke(new System.Action(Refresh));
        Loaded += (_, _) => Refresh();
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
    }

    private Customer? Selected => (CustomerGrid.SelectedItem as CustomerRow)?.Customer;

    private void Refresh()
    {
        var rows = CustomerRepository.Search(SearchBox.Text).Select(c => new CustomerRow(c)).ToList();
        CustomerGrid.ItemsSource = rows;
        // If the remembered customer is not in the filtered rows, the selection becomes null and
        // the detail pane shows its placeholder. _selectedId is kept, so the customer is selected
        // again once a search includes it.
        CustomerGrid.SelectedItem = rows.FirstOrDefault(r => r.Customer.Id == _selectedId);

        var debtors = rows.Count(r => r.HasDebt);
        // The debtor count covers only the filtered rows, but the total comes from TotalBalance,
        // which takes no search text.
        FooterText.Text = $"{rows.Count} müşteri · {debtors} borçlu · toplam alacak {Fmt.Tl(CustomerRepository.TotalBalance())}";
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // This is called directly because moving from no selection to no selection raises no
        // SelectionChanged.
        ShowDetail(Selected);
    }

    private void ShowDetail(Customer? c)
    {
        // Pay, add-debt and print are enabled only while a customer is shown.
        PayButton.IsEnabled = DebtButton.IsEnabled = PrintButton.IsEnabled = c is not null;
        if (c is null)
        {
            DetailName.Text = "Müşteri seçin";
            DetailInfo.Text = "Satış ekranında VERESİYE (F10) ile yazılan alışverişler burada görünür.";
            DetailBalance.Text = "—";
            DetailBalance.Foreground = System.Windows.Media.Brushes.Black;
            LedgerGrid.ItemsSource = null;
            return;
        }

        DetailName.Text = c.Name;
        // Only non-blank phone and note values are joined, so a customer with neither shows an
        // empty line.
        DetailInfo.Text = string.Join("  ·  ", new[] { c.Phone, c.Note }.Where(x => !string.IsNullOrWhiteSpace(x)));
        DetailBalance.Text = Fmt.Tl(c.BalanceKurus);
        // A positive balance uses DangerBrush; zero or negative balances use BrandBrush.
        DetailBalance.Foreground = c.BalanceKurus > 0
            ? (System.Windows.Media.Brush)FindResource("DangerBrush")
            : (System.Windows.Media.Brush)FindResource("BrandBrush");

        LedgerGrid.ItemsSource = CustomerRepository.Ledger(c.Id, 80).Select(e => new LedgerRow(e)).ToList();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The hint updates immediately instead of waiting for the debounced Refresh.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void OnCustomerSelected(object sender, SelectionChangedEventArgs e)
    {
        // Only a non-null selection updates _selectedId, so the selection being cleared during
        // Refresh does not forget the remembered customer.
        if (Selected is { } c) _selectedId = c.Id;
        StatusText.Text = "";
        ShowDetail(Selected);
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e) => OnEditClick(sender, e);

    private void OnNewClick(object sender, RoutedEventArgs e)
    {
        // The saved customer's Id is remembered so that Refresh selects the new row.
        if (CustomerDialogs.Edit(Window.GetWindow(this)!, null) is { } c) { _selectedId = c.Id; Refresh(); }
    }

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (Selected is { } c && CustomerDialogs.Edit(Window.GetWindow(this)!, c) is not null) Refresh();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } c) return;
        // Deletion is refused for any nonzero balance, including a negative one.
        if (c.BalanceKurus != 0)
        {
            Sounds.Error();
            StatusText.Text = $"{c.Name} hesabında {Fmt.Tl(c.BalanceKurus)} var; önce tahsil edin veya sıfırlayın.";
            return;
        }
        if (MessageBox.Show(Window.GetWindow(this)!, $"{c.Name} silinsin mi? Hesap geçmişi de silinir.",
                "Talrivo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        CustomerRepository.Delete(c.Id);
        // Clearing the Id stops Refresh from looking for the deleted customer.
        _selectedId = null;
        Refresh();
    }

    private void OnPayClick(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } c) return;
        if (!CustomerDialogs.TakePayment(Window.GetWindow(this)!, c)) return;
        Sounds.SaleDone();
        Refresh();
        // The status is set after Refresh, because reselecting a row there fires
        // OnCustomerSelected, which clears StatusText. The balance is reloaded with Get, and a
        // missing customer shows 0.
        StatusText.Text = $"Tahsilat kaydedildi. Kalan borç: {Fmt.Tl(CustomerRepository.Get(c.Id)?.BalanceKurus ?? 0)}";
    }

    private void OnDebtClick(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } c) return;
        if (!CustomerDialogs.AddDebt(Window.GetWindow(this)!, c)) return;
        Refresh();
        // This comes after Refresh for the same reason as the payment status.
        StatusText.Text = "Borç eklendi.";
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } c) return;
        var lines = ReceiptPrinter.Header(AppSettings.Current);
        lines.Add(ReceiptLine.EqualsBar());
        lines.Add(ReceiptLine.Center("VERESİYE EKSTRESİ", bold: true));
        lines.Add(ReceiptLine.Center(System.DateTime.Now.ToString("dd.MM.yyyy HH:mm"), false, true));
        lines.Add(ReceiptLine.Row("Müşteri", c.Name, bold: true));
        if (c.Phone.Length > 0) lines.Add(ReceiptLine.Row("Telefon", c.Phone));
        lines.Add(ReceiptLine.Dash());
        // Thirty entries are requested, and Reverse flips the order Ledger returns them in for
        // printing.
        foreach (var x in CustomerRepository.Ledger(c.Id, 30).AsEnumerable().Reverse())
            lines.Add(ReceiptLine.Row($"{Fmt.Local(x.CreatedAt):dd.MM} {x.Note}",
                (x.AmountKurus > 0 ? "+" : "") + Fmt.Plain(x.AmountKurus), false, true));
        lines.Add(ReceiptLine.Double());
        // The closing BORÇ line uses the balance on the selected object as loaded by the last
        // Refresh.
        lines.Add(new ReceiptLine { Left = "BORÇ", Right = Fmt.Tl(c.BalanceKurus), Bold = true, Large = true });
        lines.Add(ReceiptLine.Stars());
        // Printer failures are reported in the status line with an error sound instead of
        // propagating out of the click handler.
        try
        {
            ReceiptPrinter.PrintLines(lines);
            StatusText.Text = "Ekstre yazdırıldı.";
        }
        catch (System.Exception ex)
        {
            Sounds.Error(); StatusText.Text = "Yazdırılamadı: " + ex.Message;
        }
    }
}
