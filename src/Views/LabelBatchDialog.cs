/*
 * Asks the user to confirm a batch of price-label print requests that arrives with a device
 * session, in an always-on-top modal window, and lets them pick a template before printing. The
 * request is completed in one of three ways, and each is also logged to LabelQueue. A rejection
 * completes it as not printed. A successful LabelPrinter.Print completes it with the printed
 * count. A print exception completes it with "print_error", adds every item to LabelQueue and
 * warns the user.
 */
namespace Talrivo.Desktop.Views;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talrivo.Desktop.Audio;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Ui;

/// <summary>
/// Akıllı telefondan gelen fiyat etiketi basım talebini onaylatır.
/// </summary>
public static class LabelBatchDialog
{
    public static void Handle(Window owner, Hub.LabelBatchRequest request)
    {
        var win = Dialogs.Shell(owner, "Etiket basım talebi", 520, 420);
        win.Topmost = true;
        var templates = LabelTemplateRepository.All();
        // The template choice falls back in order: the one the request names, then the app
        // setting's default id, then the template flagged IsDefault, then the first in the list.
        // First() throws if the repository returns no templates.
        var picker = new ComboBox
        {
            ItemsSource = templates, DisplayMemberPath = "Display",
            Margin = new Thickness(0, 4, 0, 0),
            SelectedItem = templates.FirstOrDefault(t => t.Id == request.TemplateId)
                ?? templates.FirstOrDefault(t => t.Id == Data.AppSettings.Current.DefaultLabelTemplateId)
                ?? templates.FirstOrDefault(t => t.IsDefault) ?? templates.First(),
        };
        var list = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Only the first ten items are listed, and a gray line gives the rest. For example, 13
        // items show ten rows plus "… ve 3 ürün daha".
        foreach (var item in request.Items.Take(10))
        {
            list.Children.Add(new TextBlock { Text = $"{item.Copies} ×  {item.Name}  —  {Fmt.Tl(item.PriceKurus)}", Margin = new Thickness(0, 2, 0, 0) });
        }
        if (request.Items.Count > 10)
        {
            list.Children.Add(new TextBlock { Text = $"… ve {request.Items.Count - 10} ürün daha", Foreground = System.Windows.Media.Brushes.Gray });
        }

        // Only the print button sets this flag, so rejecting or closing the window any other way
        // counts as a rejection.
        bool accepted = false;
        var ok = Dialogs.Button($"Bas ({request.Count})", primary: true);
        var no = Dialogs.Button("Reddet", primary: false);
        ok.Click += (_, _) => { accepted = true; win.DialogResult = true; };
        no.Click += (_, _) => { win.DialogResult = false; };
        win.Content = Dialogs.Layout(
            new TextBlock { Text = $"{request.Session.DeviceName} telefonundan {request.Count} adet fiyat etiketi basım talebi geldi. Basılsın mı?",
                TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = FontWeights.SemiBold },
            list,
            new TextBlock { Text = "Şablon", Margin = new Thickness(0, 14, 0, 0), Foreground = System.Windows.Media.Brushes.Gray },
            picker,
            Dialogs.Buttons(no, ok));
        Sounds.PrintRequest();
        // ShowDialog blocks until the window closes, so the code below sees the user's final
        // answer and picker selection.
        win.ShowDialog();
        if (!accepted)
        {
            request.Complete(false, 0, null);
            LabelQueue.Log($"{request.Session.DeviceName}: {request.Count} etiket reddedildi");
            return;
        }
        try
        {
            // If the picker has nothing selected, the repository default template is used.
            var template = picker.SelectedItem as LabelTemplate ?? LabelTemplateRepository.Default();
            int printed = LabelPrinter.Print(request.Items, template, null);
            request.Complete(true, printed, null);
            LabelQueue.Log($"{request.Session.DeviceName}: {printed} etiket basıldı");
        }
        catch (Exception ex)
        {
            request.Complete(false, 0, "print_error");
            LabelQueue.Log($"{request.Session.DeviceName}: baskı hatası");
            // Yazıcı meşgul/kapalı olsa bile etiketler kaybolmaz: kuyruğa alınır.
            foreach (var item in request.Items)
            {
                LabelQueue.Add(item);
            }
            MessageBox.Show(owner, "Etiketler yazdırılamadı: " + ex.Message + "\n\nEtiketler kuyruğa eklendi; yazıcıyı kontrol edip Etiketler ekranından basabilirsiniz.",
                "Talrivo", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
