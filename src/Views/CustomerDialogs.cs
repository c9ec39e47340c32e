/*
 * Builds the modal dialogs for on-credit customer accounts entirely in code, using Dialogs.Shell,
 * Dialogs.Layout and Dialogs.Buttons: picking or creating a customer for a credit sale, adding or
 * editing a customer, and collecting a payment, plus a two-prompt flow for adding debt by hand.
 * Each dialog keeps its outcome in a local variable captured by its handlers. A handler sets that
 * variable and then sets DialogResult to close the window, and the public method returns the
 * variable afterwards. Amounts are long kuruş values, parsed from text with Fmt.ParseTl and shown
 * with Fmt.Tl. Writes go through CustomerRepository.Save, AddPayment or AddDebt.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>Müşteri ekleme/düzenleme, tahsilat ve veresiye müşteri seçimi diyalogları.</summary>
public static class CustomerDialogs
{
    /// <summary>
    /// The brushes are looked up in the application resources on every access, so
    /// Application.Current must exist and define MutedBrush and DangerBrush before any dialog is
    /// built.
    /// </summary>
    private static Brush Muted => (Brush)Application.Current!.FindResource("MutedBrush");
    private static Brush Danger => (Brush)Application.Current!.FindResource("DangerBrush");

    /// <summary>Satış kaydederken veresiye seçildiğinde çağrılır. Müşteriyi döner; iptal edilirse null.</summary>
    public static Customer? Pick(Window owner, long amountKurus)
    {
        var window = Dialogs.Shell(owner, "Veresiye — müşteri seçin", 580, 600);
        var search = new TextBox { FontSize = 16, MinHeight = 40 };
        var list = new ListBox { Height = 260, FontSize = 14, Margin = new Thickness(0, 8, 0, 0) };
        var newName = new TextBox { FontSize = 14 };
        var newPhone = new TextBox { FontSize = 14 };
        var error = new TextBlock { Foreground = Danger, Margin = new Thickness(0, 6, 0, 0) };
        // This is set by Pick or by the add-new handler just before DialogResult closes the
        // window, and is returned only when ShowDialog reports true.
        Customer? picked = null;

        void Load()
        {
            // The list is rebuilt from a repository search on every change to the search text.
            // Each item carries its Customer in Tag so Pick can recover it without a second
            // lookup; the phone segment is left out when the phone is empty.
            list.ItemsSource = CustomerRepository.Search(search.Text)
                .Select(c => new ListBoxItem
                {
                    Content = $"{c.Name}{(c.Phone.Length > 0 ? "   ·   " + c.Phone : "")}   ·   borç {Fmt.Tl(c.BalanceKurus)}",
                    Tag = c,
                    Padding = new Thickness(6, 5, 6, 5),
                })
                .ToList();
            // Preselecting the first match lets Enter in the search box take the top result at
            // once. With no matches nothing is selected, and Pick returns without closing.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }

        void Pick()
        {
            // A missing selection, or an item whose Tag is not a Customer, leaves the dialog open.
            if (list.SelectedItem is not ListBoxItem { Tag: Customer c }) return;
            picked = c;
            window.DialogResult = true;
        }

        search.TextChanged += (_, _) => Load();
        search.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Return) Pick();
            // Down arrow moves keyboard focus into the list at the current selection, or at index
            // 0 when nothing is selected. ContainerFromIndex can return null for a container that
            // has not been generated, so the cast and Focus are null-guarded.
            if (e.Key == System.Windows.Input.Key.Down && list.Items.Count > 0)
                (list.ItemContainerGenerator.ContainerFromIndex(Math.Max(list.SelectedIndex, 0)) as UIElement)?.Focus();
        };
        list.MouseDoubleClick += (_, _) => Pick();
        list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) Pick(); };

        var addNew = Dialogs.Button("Yeni müşteri ekle ve seç", false);
        addNew.HorizontalAlignment = HorizontalAlignment.Left;
        addNew.Margin = new Thickness(0, 8, 0, 0);
        addNew.Click += (_, _) =>
        {
            // Only the name is required; a blank or whitespace-only name shows an error and keeps
            // the dialog open, while the phone may be empty.
            if (newName.Text.Trim().Length == 0) { error.Text = "Müşteri adını yazın."; newName.Focus(); return; }
            // The new customer is written before the dialog closes, and the object returned by
            // Save becomes the result, not the unsaved instance.
            picked = CustomerRepository.Save(new Customer
            {
                Name = newName.Text.Trim(),
                Phone = newPhone.Text.Trim(),
            });
            window.DialogResult = true;
        };

        var addGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // The name column gets 1.4 star and the phone column 1 star, with a fixed 10-unit gap
        // column between them; phoneBlock is placed in column 2 so the gap stays empty.
        addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addGrid.Children.Add(Labeled("Ad soyad", newName));
        var phoneBlock = Labeled("Telefon", newPhone);
        Grid.SetColumn(phoneBlock, 2);
        addGrid.Children.Add(phoneBlock);

        var cancel = Dialogs.Button("Vazgeç", false);
        cancel.Click += (_, _) => window.DialogResult = false;
        var ok = Dialogs.Button("Deftere yaz", primary: true);
        ok.Click += (_, _) => Pick();

        window.Content = Dialogs.Layout(
            new TextBlock { Text = $"{Fmt.Tl(amountKurus)} müşterinin veresiye defterine yazılacak.", FontSize = 15, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Ad veya telefonla arayın", Foreground = Muted, Margin = new Thickness(0, 10, 0, 4) },
            search,
            list,
            new TextBlock { Text = "Listede yoksa", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 0) },
            addGrid,
            addNew,
            error,
            Dialogs.Buttons(cancel, ok));
        // The list is first filled when the window opens, and the search box gets focus so typing
        // filters immediately.
        window.Loaded += (_, _) => { Load(); search.Focus(); };

        // Cancel, or closing the window any other way, returns null.
        return window.ShowDialog() == true ? picked : null;
    }

    /// <summary>Müşteri ekle/düzenle. Null referanstan yeni müşteri. Kaydedilirse nesneyi döner.</summary>
    public static Customer? Edit(Window owner, Customer? customer)
    {
        var c = customer ?? new Customer();
        // An Id of 0 is what marks the record as new for the title.
        var window = Dialogs.Shell(owner, c.Id == 0 ? "Yeni müşteri" : "Müşteriyi düzenle", 460, 380);
        var name = new TextBox { Text = c.Name, FontSize = 15 };
        var phone = new TextBox { Text = c.Phone, FontSize = 15 };
        var note = new TextBox { Text = c.Note, FontSize = 14, AcceptsReturn = true, Height = 60,
            VerticalContentAlignment = VerticalAlignment.Top };
        var error = new TextBlock { Foreground = Danger };
        Customer? saved = null;

        var cancel = Dialogs.Button("Vazgeç", false);
        cancel.Click += (_, _) => window.DialogResult = false;
        var ok = Dialogs.Button("Kaydet", primary: true);
        ok.Click += (_, _) =>
        {
            // A blank name returns before any field is written, so the passed customer stays
            // untouched when validation fails.
            if (name.Text.Trim().Length == 0) { error.Text = "Ad gerekli."; return; }
            // Fields are written onto c itself, so an existing customer passed in by the caller is
            // changed in place before Save.
            c.Name = name.Text.Trim();
            c.Phone = phone.Text.Trim();
            c.Note = note.Text.Trim();
            saved = CustomerRepository.Save(c);
            window.DialogResult = true;
        };

        window.Content = Dialogs.Layout(
            Labeled("Ad soyad", name),
            Labeled("Telefon", phone),
            Labeled("Not (adres, limit…)", note),
            error,
            Dialogs.Buttons(cancel, ok));
        window.Loaded += (_, _) => name.Focus();

        return window.ShowDialog() == true ? saved : null;
    }

    /// <summary>Borç tahsilatı. Tahsilat kaydedilirse true.</summary>
    public static bool TakePayment(Window owner, Customer customer)
    {
        var window = Dialogs.Shell(owner, $"Tahsilat — {customer.Name}", 440, 380);
        // When the customer owes money, the box is prefilled with the full balance in plain
        // format, so Enter collects the whole debt; a zero or negative balance starts the box
        // empty.
        var amount = new TextBox { FontSize = 22, MinHeight = 46, Text = customer.BalanceKurus > 0 ? Fmt.Plain(customer.BalanceKurus) : "" };
        var cash = new RadioButton { Content = "Nakit", IsChecked = true, FontSize = 14, Margin = new Thickness(0, 10, 18, 0) };
        var card = new RadioButton { Content = "Kart", FontSize = 14, Margin = new Thickness(0, 10, 0, 0) };
        var note = new TextBox { FontSize = 14 };
        var error = new TextBlock { Foreground = Danger };
        // The method returns this flag rather than ShowDialog's result.
        var done = false;

        void TrySave()
        {
            // Text that ParseTl cannot read is refused, and so are zero or negative amounts. For
            // example, "0" parses to 0 and is rejected with an error sound. An amount larger than
            // the balance is not checked here.
            if (Fmt.ParseTl(amount.Text) is not { } kurus || kurus <= 0)
            {
                Sounds.Error();
                error.Text = "Tutar geçersiz.";
                return;
            }
            // The method is passed as a bool, true for cash. The two radio buttons share methodRow
            // as their parent, so they form one group and one of them stays checked.
            CustomerRepository.AddPayment(customer, kurus, cash.IsChecked == true, note.Text.Trim());
            done = true;
            window.DialogResult = true;
        }

        amount.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) TrySave(); };

        var cancel = Dialogs.Button("Vazgeç", false);
        cancel.Click += (_, _) => window.DialogResult = false;
        var ok = Dialogs.Button("Tahsil et", primary: true);
        ok.Click += (_, _) => TrySave();

        var methodRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { cash, card } };
        window.Content = Dialogs.Layout(
            new TextBlock { Text = $"Borç: {Fmt.Tl(customer.BalanceKurus)}", FontSize = 16, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Alınan tutar (TL)", Foreground = Muted, Margin = new Thickness(0, 10, 0, 4) },
            amount,
            methodRow,
            Labeled("Not (isteğe bağlı)", note),
            error,
            Dialogs.Buttons(cancel, ok));
        // SelectAll lets typing replace the prefilled balance instead of appending to it.
        window.Loaded += (_, _) => { amount.Focus(); amount.SelectAll(); };
        window.ShowDialog();
        return done;
    }

    /// <summary>Borca elle (hesap defterinden devralınan ya da satış olmayan) ekleme yapar.</summary>
    public static bool AddDebt(Window owner, Customer customer)
    {
        // If the first prompt yields no positive kuruş amount after ParseTl, nothing is written
        // and false is returned.
        if (Fmt.ParseTl(Dialogs.Prompt(owner, $"Borç ekle — {customer.Name}",
            "Tutar (TL). Deftere elle yazılan veya eski defterden devreden borç için.", "")) is not { } kurus || kurus <= 0)
            return false;

        // A null result from the description prompt becomes an empty note, so the debt is still
        // added; the prompt starts with "Devreden borç".
        var note = Dialogs.Prompt(owner, "Borç ekle", "Açıklama (isteğe bağlı)", "Devreden borç") ?? "";
        CustomerRepository.AddDebt(customer.Id, kurus, note.Trim());
        return true;
    }

    /// <summary>
    /// This stacks a muted caption above the input, with a top margin of 8 on the block.
    /// </summary>
    private static StackPanel Labeled(string label, FrameworkElement input) => new()
    {
        Margin = new Thickness(0, 8, 0, 0),
        Children =
        {
            new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) },
            input,
        },
    };
}
