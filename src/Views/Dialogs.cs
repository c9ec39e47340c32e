/*
 * Builds the till's modal dialogs in code: a text prompt, a cash payment, a cash-and-card split, a
 * product search and an option list. Each public method gets a window from Shell, wires local
 * functions and event handlers that share captured locals, arranges controls with Layout and
 * Buttons, then blocks in ShowDialog. A handler sets DialogResult to true only after storing its
 * value in a captured local, so the method returns that value only when the dialog was accepted,
 * and null or -1 otherwise. Money is held as long kuruş values, read and shown through Fmt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Ui;

namespace Talrivo.Desktop.Views;

/// <summary>Body of a successful sale: how the customer paid.</summary>
public sealed record Tender(long CardKurus, long CashKurus);

/// <summary>
/// Small modal builders. They all share one window shell so the look is consistent
/// and there is exactly one place that does Escape, fonts, and focus.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Returns the box text when accepted by OK or Enter. An accepted empty box gives an empty
    /// string, not null. Cancel or Escape gives null.
    /// </summary>
    public static string? Prompt(Window owner, string title, string message, string initial)
    {
        var box = new TextBox { Text = initial, FontSize = 20, MinHeight = 44, Margin = new Thickness(0, 10, 0, 0) };
        var window = Shell(owner, title, 380, 230);
        string? result = null;
        var ok = Button("Tamam", primary: true);
        var cancel = Button("Vazgeç", primary: false);

        // The result is stored before DialogResult is set, because setting DialogResult closes the
        // modal window and ShowDialog then returns.
        ok.Click += (_, _) => { result = box.Text; window.DialogResult = true; };
        cancel.Click += (_, _) => window.DialogResult = false;
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            result = box.Text;
            window.DialogResult = true;
        };

        window.Content = Layout(
            new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
            box,
            Buttons(cancel, ok));
        // Focusing and selecting on Loaded makes the first keystroke replace the initial text
        // instead of appending to it.
        window.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        // ShowDialog can yield false or null when the window is closed by Escape or the close box,
        // and both fall through to null here.
        return window.ShowDialog() is true ? result : null;
    }

    /// <summary>
    /// Cash tender. Shows the sale total big, takes the TL the customer handed over and returns
    /// the change.
    /// </summary>
    public static Tender? Payment(Window owner, long totalKurus)
    {
        // The resources looked up by key here and below (brushes, styles, UiFont) must exist in
        // the application resources, or FindResource throws.
        var muted = (Brush)Application.Current.FindResource("MutedBrush");
        var window = Shell(owner, "Nakit ödeme", 420, 500);

        var totalText = new TextBlock
        {
            Text = Fmt.Tl(totalKurus),
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("BrandBrush")
        };
        // The box starts at the exact total, so the cashier can press Enter straight away for an
        // exact-cash sale.
        var paidBox = new TextBox
        {
            Text = Fmt.Plain(totalKurus),
            FontSize = 24,
            MinHeight = 48,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var changeText = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var restByCard = Button("Kalanı karttan çek  (F5)", primary: false);
        restByCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        restByCard.Height = 44;
        restByCard.Margin = new Thickness(0, 10, 0, 0);
        // Starts disabled, because the prefilled amount equals the total and leaves nothing to
        // charge to a card.
        restByCard.IsEnabled = false;

        Tender? result = null;

        // Runs on every text change and once on Loaded. It is needed on Loaded because the initial
        // Text is set before the TextChanged handler is attached.
        void Refresh()
        {
            var paid = Fmt.ParseTl(paidBox.Text);
            changeText.Text = paid is null
                ? "Tutar geçersiz"
                : paid < totalKurus ? "Eksik: " + Fmt.Tl(totalKurus - paid.Value)
                : "Para üstü: " + Fmt.Tl(paid.Value - totalKurus);
            // Red shows both an unreadable amount and a shortfall. Only enough cash turns the text
            // back to the normal ink colour.
            changeText.Foreground = paid is not null && paid >= totalKurus
                ? (Brush)Application.Current.FindResource("InkBrush")
                : Brushes.Firebrick;

            // The remainder is 0 for invalid, zero or sufficient cash, which keeps the card button
            // disabled exactly when PayRestByCard would refuse.
            var remaining = paid is > 0 && paid < totalKurus ? totalKurus - paid.Value : 0L;
            restByCard.IsEnabled = remaining > 0;
            // The button also switches to the primary style while a remainder exists, so the card
            // path stands out only when it applies.
            restByCard.Style = (Style)Application.Current.FindResource(remaining > 0 ? "PrimaryButton" : "GhostButton");
            restByCard.Content = remaining > 0 ? "Kalanı karttan çek · " + Fmt.Tl(remaining) + "  (F5)" : "Kalanı karttan çek  (F5)";
        }

        // Enter or OK does nothing while the cash is short or unreadable. A shortfall has to go
        // through PayRestByCard instead.
        void Finish()
        {
            var paid = Fmt.ParseTl(paidBox.Text);
            if (paid is null || paid < totalKurus) return;
            // Records the full amount handed over. For a total of 15000 and 20000 typed, the
            // tender is (0, 20000) and the screen shows 5000 change.
            result = new Tender(0, paid.Value);
            window.DialogResult = true;
        }

        // The remainder goes through as card. F5 is the keyboard spelling of the same thing.
        void PayRestByCard()
        {
            var paid = Fmt.ParseTl(paidBox.Text);
            // Needs cash above zero and below the total. Zero cash or enough cash leaves the
            // dialog open.
            if (paid is not > 0 || paid >= totalKurus) return;
            // Card takes exactly the shortfall. For a total of 15000 with 10000 typed, the tender
            // is (5000, 10000).
            result = new Tender(totalKurus - paid.Value, paid.Value);
            window.DialogResult = true;
        }

        paidBox.TextChanged += (_, _) => Refresh();
        paidBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) Finish();
        };
        restByCard.Click += (_, _) => PayRestByCard();
        // PreviewKeyDown tunnels from the window before the focused control sees the key, so F5
        // works whichever control has focus. Marking it handled stops the key from going any
        // further.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F5) return;
            e.Handled = true;
            PayRestByCard();
        };

        // Quick amounts. "Tam" sets exactly what is owed so the change prints as 0,00.
        var quick = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Zero stands for the Tam chip, which is replaced by the sale total below. The other
        // presets are fixed kuruş amounts.
        foreach (var preset in new long[] { 0, 5_000, 10_000, 20_000, 50_000 })
        {
            var value = preset == 0 ? totalKurus : preset;
            // The label drops a trailing ",00" from the formatted amount, so the chip shows a
            // whole number.
            var chip = Button(preset == 0 ? "Tam" : Fmt.Tl(preset).Replace(",00", ""), primary: false);
            chip.Height = 36;
            chip.Margin = new Thickness(0, 0, 8, 8);
            chip.Click += (_, _) =>
            {
                // Setting Text raises TextChanged, so Refresh updates the change line and the card
                // button without a separate call.
                paidBox.Text = Fmt.Plain(value);
                paidBox.Focus();
                paidBox.SelectAll();
            };
            quick.Children.Add(chip);
        }

        var ok = Button("Satışı tamamla", primary: true);
        var cancel = Button("Vazgeç", primary: false);
        ok.Click += (_, _) => Finish();
        cancel.Click += (_, _) => window.DialogResult = false;

        window.Content = Layout(
            new TextBlock { Text = "Toplam", Foreground = muted },
            totalText,
            new TextBlock { Text = "Alınan nakit (TL)", Margin = new Thickness(0, 12, 0, 0), Foreground = muted },
            paidBox,
            quick,
            changeText,
            new TextBlock
            {
                Text = "Müşteri bir kısmını kartla ödüyorsa verdiği nakiti yazın; kalan karttan çekilir.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = muted,
                Margin = new Thickness(0, 8, 0, 0)
            },
            restByCard,
            Buttons(cancel, ok));
        window.Loaded += (_, _) =>
        {
            Refresh();
            paidBox.Focus();
            paidBox.SelectAll();
        };
        return window.ShowDialog() is true ? result : null;
    }

    /// <summary>
    /// Cash and card in one sale. The same total is owed, part of it on a chip-and-pin,
    /// the rest in notes, one receipt for the lot. Whichever box you type into, the other
    /// one fills with what is left, as long as it has not been typed into itself.
    /// </summary>
    public static Tender? SplitPayment(Window owner, long totalKurus)
    {
        var muted = (Brush)Application.Current.FindResource("MutedBrush");
        var window = Shell(owner, "Nakit + kart", 420, 560);

        var totalText = new TextBlock
        {
            Text = Fmt.Tl(totalKurus),
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.FindResource("BrandBrush")
        };
        // Both boxes start empty, which ParseOrNull reads as zero. The first Refresh therefore
        // shows the whole total as missing.
        var cardBox = new TextBox { FontSize = 24, MinHeight = 48, Margin = new Thickness(0, 6, 0, 0) };
        var cashBox = new TextBox { FontSize = 24, MinHeight = 48, Margin = new Thickness(0, 6, 0, 0) };
        var sharesText = new TextBlock { Foreground = muted, Margin = new Thickness(0, 12, 0, 0) };
        var changeText = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        Tender? result = null;
        // Set only while FillOther writes a box, so the TextChanged handlers can tell their own
        // writes from the user's typing.
        var filling = false;
        // These flags record whether a box holds text the user typed. A box that was typed into is
        // never overwritten by the other box. Clearing it makes it a fill target again.
        var cardTyped = false;
        var cashTyped = false;

        void FillOther(TextBox box, long kurus)
        {
            filling = true;
            // Zero is written as an empty box rather than a formatted zero. ParseOrNull reads it
            // back as 0 either way.
            box.Text = kurus > 0 ? Fmt.Plain(kurus) : "";
            filling = false;
        }

        // Returns a tender only when both boxes parse, the card amount is at most the total, and
        // card plus cash covers the total. Finish reuses this as its validity check, so the screen
        // and the accept path cannot disagree.
        Tender? Refresh()
        {
            var card = Dialogs.ParseOrNull(cardBox);
            var cash = Dialogs.ParseOrNull(cashBox);
            Tender? tender = null;
            if (card is null || cash is null)
            {
                changeText.Text = "Tutar geçersiz";
            }
            else if (card > totalKurus)
            {
                changeText.Text = "Kart tutarı toplamdan fazla olamaz";
            }
            else if (card + cash < totalKurus)
            {
                changeText.Text = "Eksik: " + Fmt.Tl(totalKurus - card.Value - cash.Value);
            }
            else
            {
                changeText.Text = "Para üstü: " + Fmt.Tl(card.Value + cash.Value - totalKurus);
                tender = new Tender(card.Value, cash.Value);
            }

            changeText.Foreground = tender is null
                ? Brushes.Firebrick
                : (Brush)Application.Current.FindResource("InkBrush");
            // Shows the split implied by the card amount alone. For a total of 15000 with card
            // 10000, it reads card 10000 and cash 5000, whatever the cash box holds.
            sharesText.Text = card is not null && card <= totalKurus
                ? "Kart " + Fmt.Tl(card.Value) + "  ·  Nakit " + Fmt.Tl(totalKurus - card.Value)
                : "";
            return tender;
        }

        void Finish()
        {
            var tender = Refresh();
            if (tender is null) return;
            result = tender;
            window.DialogResult = true;
        }

        cardBox.TextChanged += (_, _) =>
        {
            if (filling) return;
            cardTyped = cardBox.Text.Trim().Length > 0;
            // A card amount above the total fills nothing and is left for Refresh to reject. For a
            // total of 15000 and card 10000, an untyped cash box becomes 5000.
            if (!cashTyped && Dialogs.ParseOrNull(cardBox) is { } card && card <= totalKurus)
                FillOther(cashBox, totalKurus - card);
            Refresh();
        };
        cashBox.TextChanged += (_, _) =>
        {
            if (filling) return;
            cashTyped = cashBox.Text.Trim().Length > 0;
            // Cash is not capped at the total, since change is allowed. Cash at or above the total
            // drives the card box to zero, which is shown empty.
            if (!cardTyped && Dialogs.ParseOrNull(cashBox) is { } cash)
                FillOther(cardBox, Math.Max(0, totalKurus - cash));
            Refresh();
        };
        cardBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Enter in the card box only moves on to cash. The sale completes from the cash box or
            // the OK button.
            cashBox.Focus();
        };
        cashBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            Finish();
        };

        // Selecting a box on Tab or click highlights its number, so typing replaces it rather than
        // being appended to a stale value. A click on an unfocused box is swallowed so the mouse
        // does not undo that selection; once focused, clicks place the caret as usual.
        void SelectAllOnFocus(TextBox box)
        {
            box.GotKeyboardFocus += (_, _) => box.SelectAll();
            box.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Once the box has focus, this returns early, so later clicks place the caret
                // normally.
                if (box.IsKeyboardFocusWithin) return;
                e.Handled = true;
                box.Focus();
            };
        }
        SelectAllOnFocus(cardBox);
        SelectAllOnFocus(cashBox);

        // Whole-amount chips fill the cash box.
        var quick = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Each loop iteration has its own preset variable, so each chip's click handler keeps its
        // own amount.
        foreach (long preset in new long[] { 5_000, 10_000, 20_000, 50_000 })
        {
            var chip = Button(Fmt.Tl(preset).Replace(",00", ""), primary: false);
            chip.Height = 36;
            chip.Margin = new Thickness(0, 0, 8, 8);
            chip.Click += (_, _) =>
            {
                // A chip write is not a FillOther write, so it counts as typing and marks the cash
                // box as typed. If the card box is still untyped, it is filled with the remainder.
                cashBox.Text = Fmt.Plain(preset);
                cashBox.Focus();
            };
            quick.Children.Add(chip);
        }

        var ok = Button("Satışı tamamla", primary: true);
        var cancel = Button("Vazgeç", primary: false);
        ok.Click += (_, _) => Finish();
        cancel.Click += (_, _) => window.DialogResult = false;

        window.Content = Layout(
            new TextBlock { Text = "Toplam", Foreground = muted },
            totalText,
            new TextBlock { Text = "Birini yazın, öteki kalanla dolar.", Foreground = muted, FontSize = 12.5 },
            new TextBlock { Text = "Karttan çekilen (TL)", Margin = new Thickness(0, 12, 0, 0), Foreground = muted },
            cardBox,
            new TextBlock { Text = "Alınan nakit (TL)", Margin = new Thickness(0, 12, 0, 0), Foreground = muted },
            cashBox,
            quick,
            sharesText,
            changeText,
            Buttons(cancel, ok));
        window.Loaded += (_, _) =>
        {
            // This is the first call, so the change line and the split line are filled before any
            // typing.
            Refresh();
            cardBox.Focus();
        };
        return window.ShowDialog() is true ? result : null;
    }

    /// <summary>
    /// A searchable product pick-list with names, prices and barcodes. Pure keyboard happy:
    /// typing filters, Enter takes the first hit.
    /// </summary>
    public static Product? PickProduct(Window owner)
    {
        var window = Shell(owner, "Ürün ara", 560, 520);
        var search = new TextBox { FontSize = 16, MinHeight = 40 };
        var list = new ListBox { Margin = new Thickness(0, 10, 0, 0), Height = 340, FontSize = 14 };
        Product? picked = null;

        // Rebuilds the whole list on every search text change, which also clears any earlier
        // selection. Each row carries its Product in Tag, where Take reads it back.
        void Reload()
        {
            list.ItemsSource = ProductRepository.Search(search.Text, 200)
                .Select(p => new ListBoxItem
                {
                    Content = $"{p.Name}   —   {Fmt.Tl(p.PriceKurus)}   ({p.Barcode})",
                    Tag = p,
                    Padding = new Thickness(6)
                })
                .ToList();
        }

        void Take()
        {
            // Nothing happens without a selected row whose Tag is a Product, so an empty list
            // leaves the dialog open.
            if ((list.SelectedItem as ListBoxItem)?.Tag is not Product p) return;
            picked = p;
            window.DialogResult = true;
        }

        search.TextChanged += (_, _) => Reload();
        search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
                (list.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
            }
            if (e.Key != Key.Return) return;
            // Enter in the search box takes the first hit when the user has not moved into the
            // list.
            if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
            Take();
        };
        list.MouseDoubleClick += (_, _) => Take();
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) Take();
        };

        var cancel = Button("Vazgeç", primary: false);
        var ok = Button("Ekle", primary: true);
        cancel.Click += (_, _) => window.DialogResult = false;
        ok.Click += (_, _) => Take();

        window.Content = Layout(
            new TextBlock { Text = "Ad veya barkod yazın", Foreground = (Brush)Application.Current.FindResource("MutedBrush") },
            search,
            list,
            Buttons(cancel, ok));
        // Reload has to run before the ShowDialog loop is returned to, so the first
        // showing is not an empty list.
        window.Loaded += (_, _) =>
        {
            Reload();
            search.Focus();
        };
        return window.ShowDialog() is true ? picked : null;
    }

    /// <summary>A plain option picker: returns the chosen zero-based index, or -1.</summary>
    public static int Choose(Window owner, string title, IReadOnlyList<string> options)
    {
        var window = Shell(owner, title, 520, 420);
        // Preselecting the first option lets OK accept straight away. With no options,
        // SelectedIndex stays -1 and OK closes the dialog with -1.
        var list = new ListBox { Height = 280, FontSize = 14, ItemsSource = options, SelectedIndex = 0 };
        var picked = -1;
        var ok = Button("Seç", primary: true);
        var cancel = Button("Vazgeç", primary: false);
        // DialogResult is false when nothing is selected, which closes the window and makes the
        // method return -1.
        ok.Click += (_, _) => { picked = list.SelectedIndex; window.DialogResult = picked >= 0; };
        cancel.Click += (_, _) => window.DialogResult = false;
        list.MouseDoubleClick += (_, _) => { picked = list.SelectedIndex; window.DialogResult = picked >= 0; };
        window.Content = Layout(list, Buttons(cancel, ok));
        return window.ShowDialog() is true ? picked : -1;
    }

    // ── shared shell ────────────────────────────────────────────────

    internal static Window Shell(Window? owner, string title, double width, double height)
    {
        // The height is sized to content. The height argument only sets a minimum, capped at 200,
        // so a request for 500 gives a minimum of 200.
        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            MinHeight = Math.Min(height, 200),
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Brushes.White,
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont")
        };
        // Escape closes the window without setting DialogResult, so every caller's "is true" check
        // treats it as a cancel.
        window.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            window.Close();
        };
        return window;
    }

    /// <summary>
    /// The primary flag picks between the two shared button styles by resource key.
    /// </summary>
    internal static Button Button(string text, bool primary) => new()
    {
        Content = text,
        Style = (Style)Application.Current.FindResource(primary ? "PrimaryButton" : "GhostButton"),
        MinWidth = 110,
        Focusable = true
    };

    /// <summary>
    /// Overwrites each button's margin and keeps argument order, so callers pass cancel first to
    /// get OK at the right-hand end.
    /// </summary>
    internal static StackPanel Buttons(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        foreach (var b in buttons)
        {
            b.Margin = new Thickness(10, 0, 0, 0);
            panel.Children.Add(b);
        }
        return panel;
    }

    /// <summary>
    /// Stacks the children top to bottom inside a fixed outer padding, in the order given.
    /// </summary>
    internal static UIElement Layout(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// A blank or whitespace-only box counts as zero, not invalid. Null comes only from text that
    /// Fmt.ParseTl cannot read, which lets the split dialog treat an empty box as "nothing on this
    /// side".
    /// </summary>
    internal static long? ParseOrNull(TextBox box) =>
        box.Text.Trim().Length == 0 ? 0 : Fmt.ParseTl(box.Text);
}
