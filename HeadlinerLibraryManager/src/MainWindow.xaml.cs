using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace HeadlinerLibraryManager;

/// <summary>Native WebView2 window hosting the web page of the in-process
/// engine. Folder picker is connected here (OS dialog → posted back to the page).</summary>
public partial class MainWindow : Window {
    public MainWindow() {
        InitializeComponent();
        // Fit the visible monitor and center it.
        var w = SystemParameters.WorkArea;
        // Capped at 1440×900, otherwise 92% of the work area; a 1366-wide area gives about 1257.
        Width = Math.Min(1440, w.Width * 0.92);
        Height = Math.Min(900, w.Height * 0.92);
        Left = w.Left + (w.Width - Width) / 2;
        Top = w.Top + (w.Height - Height) / 2;
        WindowState = WindowState.Normal;
        // Keep the window inside the work area once it has rendered.
        ContentRendered += (_, _) => {
            var wa = SystemParameters.WorkArea;
            if (Top < wa.Top) Top = wa.Top;
            if (Left < wa.Left) Left = wa.Left;
            // Only the height shrinks, never below MinHeight, so the bottom edge stays on screen.
            if (Top + Height > wa.Bottom) Height = Math.Max(MinHeight, wa.Bottom - Top);
        };
        // Match the app's dark background for seamless load.
        Web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x12, 0x0e, 0x1e);
        // Runs after load so the WebView2 control exists when the environment attaches.
        Loaded += async (_, _) => await StartAsync();
    }

    // Keyboard fullscreen: F11 / Alt+Enter toggle; Esc leaves fullscreen back to
    // a normal window. Uses a MAXIMIZED window rather than a borderless one.
    private void Window_KeyDown(object sender, KeyEventArgs e) {
        // Modifiers is tested as a mask, so Alt with other modifiers still toggles. With Alt held
        // WPF reports Enter as Key.System and names it in SystemKey.
        if (e.Key == Key.F11 || (e.Key == Key.System && e.SystemKey == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)) {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        } else if (e.Key == Key.Escape && WindowState == WindowState.Maximized) {
            WindowState = WindowState.Normal;
        }
    }

    private async System.Threading.Tasks.Task StartAsync() {
        try {
            // A writable per-user folder for the browser profile.
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Headliner Library Manager", "WebView");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Web.EnsureCoreWebView2Async(env);

            var s = Web.CoreWebView2.Settings;
            s.AreDevToolsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDefaultContextMenusEnabled = false;

            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            // links that try to open a window go to the real browser instead
            Web.CoreWebView2.NewWindowRequested += (_, e) => {
                e.Handled = true;
                // Every new-window request is cancelled; only absolute http and https links reach
                // the shell, so other schemes are dropped.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var link) ||
                    (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return;
                // A shell launch failure is ignored so a bad link cannot break the page.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
            };

            // Navigation waits for setup so the message handler is attached before the page can
            // post.
            Web.CoreWebView2.Navigate(App.Server.Url);
        } catch (Exception ex) {
            // Any setup failure is reported as a missing runtime.
            var r = MessageBox.Show(
                "Headliner Karaoke Library Manager needs the Microsoft Edge WebView2 Runtime, which is free and built into current Windows.\n\n" +
                "Details: " + ex.Message + "\n\nOpen the download page now?",
                "Headliner Karaoke Library Manager", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
            Close();
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        try {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // Only "browse" is handled; a message without "cmd" or "target" throws and is
            // swallowed below.
            if (root.GetProperty("cmd").GetString() != "browse") return;
            var target = root.GetProperty("target").GetString() ?? "";
            var dlg = new OpenFolderDialog { Title = "Choose a folder", Multiselect = false };
            // A start folder that does not exist is ignored and the dialog opens at its default.
            if (root.TryGetProperty("start", out var start) && Directory.Exists(start.GetString()))
                dlg.InitialDirectory = start.GetString();
            if (dlg.ShowDialog(this) == true) {
                // The page's target comes back as "type" so it can match the reply to its request;
                // a cancelled dialog sends nothing.
                var reply = JsonSerializer.Serialize(new { type = target, path = dlg.FolderName });
                Web.CoreWebView2.PostWebMessageAsJson(reply);
            }
        } catch { }
    }
}
