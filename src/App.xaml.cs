/*
 * Runs application startup and shutdown. A dump flag makes the app only write print or UI previews
 * and exit. Otherwise a named mutex keeps a single instance, a pending backup restore and the
 * local database come first, and the licence is evaluated. Statuses that need it are refreshed
 * online before choosing between the main shell and the activation window. Showing the shell
 * starts the hub server and routes its label batches to a dialog, and OnExit stops the hub and
 * releases the mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Talrivo.Desktop.Data;
using Talrivo.Desktop.Hub;
using Talrivo.Desktop.License;
using Talrivo.Desktop.Printing;
using Talrivo.Desktop.Services;
using Talrivo.Desktop.Ui;
using Talrivo.Desktop.Views;

namespace Talrivo.Desktop;

public partial class App : Application
{
    private Mutex? _singleInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The OR adds TLS 1.2 to the allowed protocols without removing those already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

        // Catches exceptions on the UI thread, including those escaping async void handlers.
        DispatcherUnhandledException += OnUnhandled;

        // .NET has the receipt printer's code pages 857 and 1254 only through this provider.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Dump mode runs before the mutex and the licence check. The path is the argument after
        // the flag: "--dump-ui C:\out" writes to C:\out. If the flag is last, a
        // "talrivo-printprev" folder in the temp directory is used.
        var dump = e.Args.FirstOrDefault(a => a is "--dump-print-preview" or "--dump-ui");
        if (dump is not null)
        {
            Db.Initialize();
            Theme.Apply();

            var after = e.Args.SkipWhile(a => a != dump).Skip(1).FirstOrDefault();

            if (dump == "--dump-ui")
            {
                PrintDump.WriteUi(after ?? Path.Combine(Path.GetTempPath(), "talrivo-printprev"));
            }
            else
            {
                PrintDump.Write(after ?? Path.Combine(Path.GetTempPath(), "talrivo-printprev"));
            }

            Shutdown();
            return;
        }

        // The mutex is created already owned. A later copy waits up to 5 s for the earlier one to
        // release it (OnExit), then gives up; a copy that gives up owns nothing to release.
        _singleInstance = new Mutex(true, @"Local\Talrivo.Desktop.SingleInstance", out var firstInstance);
        if (!firstInstance && !_singleInstance.WaitOne(TimeSpan.FromSeconds(5)))
        {
            MessageBox.Show("Talrivo zaten açık.", "Talrivo", MessageBoxButton.OK, MessageBoxImage.Information);
            // Cleared so OnExit does not call ReleaseMutex on a mutex this process does not own,
            // which would throw.
            _singleInstance = null;
            Shutdown();
            return;
        }

        try
        {
            BackupService.ApplyPendingRestore();
            Db.Initialize();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Yerel veritabanı açılamadı:\n\n{ex.Message}", "Talrivo", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var status = LicenseManager.Evaluate();
        Theme.Apply();

        // Only these two statuses get an online heartbeat before deciding. Every other non-valid
        // status goes straight to activation.
        if (status is LicenseStatus.NeedsOnlineCheck or LicenseStatus.SeatMismatch)
        {
            status = await LicenseManager.HeartbeatAsync();
        }

        if (status == LicenseStatus.Valid)
        {
            ShowShell();
            // Not awaited, so the shell appears without waiting on the network.
            _ = RefreshLicenseAsync();
        }
        else
        {
            ShowActivation(status);
        }
    }

    public void ShowShell()
    {
        var shell = new ShellWindow
        {
            WindowState = AppSettings.Current.ShellMaximized ? WindowState.Maximized : WindowState.Normal
        };
        // Closing the shell ends the application.
        shell.Closed += (_, _) => Shutdown();

        MainWindow = shell;
        shell.Show();
        shell.Activate();

        // ShowShell is public and also called from the activation window. Removing the handler
        // first keeps exactly one subscription if it runs more than once.
        HubServer.LabelBatchReceived -= OnLabelBatch;
        HubServer.LabelBatchReceived += OnLabelBatch;

        HubServer.Start();
    }

    public void ShowActivation(LicenseStatus reason)
    {
        var window = new ActivationWindow(reason);
        MainWindow = window;
        window.Show();
    }

    private void OnLabelBatch(LabelBatchRequest request)
    {
        LabelBatchDialog.Handle(MainWindow, request);
    }

    private static async Task RefreshLicenseAsync()
    {
        // The market info broadcast is run through HubServer.OnUi only when the heartbeat confirms
        // a valid licence.
        if (await LicenseManager.HeartbeatAsync() == LicenseStatus.Valid)
        {
            HubServer.OnUi(HubServer.BroadcastMarketInfo);
        }

        // Any failure of the backup upload is ignored.
        try
        {
            await BackupService.MaybeUploadAsync();
        }
        catch (Exception)
        {
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        HubServer.Stop();
        // Both calls are null-conditional because dump mode and a second instance that gave up
        // leave the field null.
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talrivo", "logs");
            Directory.CreateDirectory(dir);
            // Each entry gets a timestamp and the full exception text, appended to the same file.
            File.AppendAllText(Path.Combine(dir, "error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\r\n\r\n");
        }
        catch (IOException) { }

        MessageBox.Show($"Beklenmeyen bir hata oluştu. Ayrıntı günlüğe yazıldı.\n\n{e.Exception.Message}",
            "Talrivo", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking it handled keeps the app running after the message box.
        e.Handled = true;
    }
}
