/*
 * Lets the user activate a licence when the stored one is not valid. Typed text is rewritten on
 * each change into the XXXX-XXXX-XXXX pattern, then checked and sent to
 * LicenseManager.ActivateAsync. On success the window opens the main shell through App and closes
 * itself. On failure it stays open and shows the error. Closing it any other way ends the whole
 * application.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Talrivo.Desktop.License;

namespace Talrivo.Desktop;

public partial class ActivationWindow
{
    /// <summary>
    /// Guards against re-entry, because assigning CodeBox.Text inside OnCodeChanged raises
    /// TextChanged again.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Set only after a successful activation and before Close, so the Closed handler does not shut
    /// the app down.
    /// </summary>
    private bool _activated;

    public ActivationWindow(LicenseStatus reason)
    {
        InitializeComponent();

        // Long fingerprints are cut for display. For example, 40 characters become the first 30
        // plus an ellipsis.
        FingerprintRun.Text = DeviceFingerprint.Value.Length > 30
            ? DeviceFingerprint.Value.Substring(0, 30) + "…"
            : DeviceFingerprint.Value;

        // Any other reason has no case here and leaves the status text unset.
        switch (reason)
        {
            case LicenseStatus.Expired:
                ShowStatus("Abonelik süren dolmuş. Yeniledikten sonra kodunu tekrar girebilirsin.");
                break;
            case LicenseStatus.Revoked:
                ShowStatus("Bu bilgisayarın erişimi kaldırılmış. Yeni bir erişim koduyla etkinleştir.");
                break;
            case LicenseStatus.NeedsOnlineCheck:
                ShowStatus("Lisans uzun süredir doğrulanamadı. İnternete bağlanıp kodu tekrar gir.");
                break;
        }

        Loaded += (_, _) => CodeBox.Focus();
        Closed += (_, _) => { if (!_activated) Application.Current.Shutdown(); };
    }

    private void OnCodeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_formatting) return;

        // Keeps only letters and digits, at most 12, in upper case. For example, "ab12 cd34ef56gh"
        // becomes "AB12CD34EF56".
        var raw = new string(CodeBox.Text.Where(char.IsLetterOrDigit).Take(12).ToArray())
            .ToUpperInvariant();

        // A dash goes after every 4 characters. "ABCDEF" becomes "ABCD-EF", and the 12-character
        // example becomes "AB12-CD34-EF56".
        var formatted = raw.Length switch
        {
            <= 4 => raw,
            <= 8 => raw.Substring(0, 4) + "-" + raw.Substring(4),
            _ => raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8)
        };

        // Leaving already-formatted text alone keeps the caret where the user put it.
        if (formatted == CodeBox.Text) return;

        _formatting = true;
        CodeBox.Text = formatted;
        // After a rewrite the caret goes to the end, so an edit in the middle of the code moves
        // the caret there.
        CodeBox.CaretIndex = formatted.Length;
        _formatting = false;
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the click handler. KeyEventArgs is a RoutedEventArgs, so it can be passed
        // through.
        if (e.Key == Key.Enter) OnActivateClick(sender, e);
    }

    /// <summary>
    /// Only InvalidOperationException is caught here. Other exceptions escape this async void
    /// handler to the dispatcher.
    /// </summary>
    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (!AccessCode.IsValid(code))
        {
            Audio.Sounds.Error();
            ShowStatus("Kod 12 karakter olmalı: XXXX-XXXX-XXXX");
            return;
        }

        SetBusy(true);
        try
        {
            var result = await LicenseManager.ActivateAsync(code);
            if (!result.Ok)
            {
                Audio.Sounds.Error();
                ShowStatus(result.Message);
                return;
            }

            Audio.Sounds.Connected();
            _activated = true;
            ((App)Application.Current).ShowShell();
            Close();
        }
        catch (InvalidOperationException ex)
        {
            Audio.Sounds.Error();
            ShowStatus(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        ActivateButton.IsEnabled = !busy;
        CodeBox.IsEnabled = !busy;
        ActivateButton.Content = busy ? "Bağlanıyor…" : "Etkinleştir";
        // Starting work hides any earlier message, while ending work leaves a new message visible.
        if (busy) StatusBorder.Visibility = Visibility.Collapsed;
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusBorder.Visibility = Visibility.Visible;
    }
}
