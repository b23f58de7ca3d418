using System;
using System.Windows;
using HeadlinerLibrary.Server;

namespace HeadlinerLibraryManager;

/// <summary>The Headliner Karaoke Library Manager, as a Windows app in <b>one
/// process</b>: the library engine runs as a local server inside this app.</summary>
public partial class App : Application {
    /// <summary>
    /// Set once in OnStartup; stays null if the engine fails, so OnExit uses a null-conditional
    /// dispose.
    /// </summary>
    public static LocalServer Server { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        try {
            // Port 0 lets the system pick a free port, so the page address comes from Server.Url.
            Server = new LocalServer(0, LocalServer.EnsureRegistry());
            Server.Start();
        } catch (Exception ex) {
            MessageBox.Show("Headliner Karaoke Library Manager could not start its local engine.\n\n" + ex.Message,
                "Headliner Karaoke Library Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 reports the failed start.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e) {
        Server?.Dispose();
        base.OnExit(e);
    }
}
