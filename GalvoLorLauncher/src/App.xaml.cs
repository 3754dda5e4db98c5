/*
 * Runs the launcher as a single instance. Unless Embedded is set, a second copy finds the named
 * mutex taken, shows a notice and shuts down, while the first loads AppState, starts IPC and shows
 * the main window. Unhandled UI-thread exceptions are logged, shown as a toast and marked handled.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using GalvoLor.Launcher.Services;

namespace GalvoLor.Launcher;

public partial class App : Application
{
    public static bool Embedded { get; set; }

    /// <summary>
    /// Kept in a static field so the named mutex stays owned while the app runs.
    /// </summary>
    static Mutex? _single;
    protected override void OnStartup(StartupEventArgs e)
    {
        // Im Klon-Host (embedded) kein eigener Mutex/AppState – der Host übernimmt.
        if (Embedded) { base.OnStartup(e); return; }
        _single = new Mutex(true, "LanveNex-SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("Der CYDANIX Studios Client läuft bereits.", "CYDANIX Studios Client", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        DispatcherUnhandledException += OnUnhandled;
        AppState.Load();
        AppState.StartIpc();
        base.OnStartup(e);
        new MainWindow().Show();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Logging failures are swallowed so the handler itself cannot throw.
        try { File.AppendAllText(Path.Combine(AppState.DataDir, "launcher-errors.log"), $"{DateTime.Now:u} {e.Exception}\n\n"); } catch { }
        GalvoLor.Launcher.MainWindow.Instance?.ShowToast(e.Exception.Message, true);
        // Marking it handled keeps WPF from terminating the app.
        e.Handled = true;
    }
}
