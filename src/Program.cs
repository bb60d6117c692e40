/*
 * Runs the bridge as a single-instance tray application. Main claims a named mutex and hands the
 * message loop to TrayContext, which owns one BridgeService for the life of the process. On
 * construction it loads the config and applies the startup setting. It then starts the service, or
 * opens settings when the config is incomplete. The test and toggle actions reload the config from
 * disk each time, so they use the last saved settings.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;

namespace MiviLin;

// One self-contained program. It lives in the system tray; double-click the tray icon to see settings.
[SupportedOSPlatform("windows")]
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The mutex is held until Main returns, so a second launch gets first false and exits
        // without showing anything.
        using var mutex = new Mutex(true, "Ralderen.PrintBridge.SingleInstance", out bool first);
        if (!first) return; // already running in the tray
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext());
    }
}

[SupportedOSPlatform("windows")]
internal sealed class TrayContext : ApplicationContext
{
    readonly NotifyIcon _tray;
    SettingsForm? _settings;
    readonly BridgeService _svc = new();
    string _lastLine = "";

    public TrayContext()
    {
        // Keeps only the newest log line, for use in the start balloon; the handler can run on a
        // background thread.
        _svc.Log += l => _lastLine = l;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => OpenSettings());
        menu.Items.Add("Test print", null, (_, _) => TestPrint());
        menu.Items.Add("Open log folder", null, (_, _) => OpenLogFolder());
        menu.Items.Add(new ToolStripSeparator());
        var toggle = new ToolStripMenuItem("Start / Stop"); toggle.Click += (_, _) => ToggleRun(); menu.Items.Add(toggle);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());

        _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "MiviLin", Visible = true, ContextMenuStrip = menu };
        _tray.DoubleClick += (_, _) => OpenSettings();

        // IsConfigured is true in listen-only mode, or when the API key is set and does not begin
        // with the placeholder text.
        var cfg = BridgeConfig.Load();
        StartupRegistry.Set(cfg.RunAtStartup);
        if (cfg.IsConfigured) { _svc.Start(cfg); Balloon("Print Bridge is running", "Printing to " + (string.IsNullOrWhiteSpace(cfg.PrinterName) ? "the default printer" : cfg.PrinterName)); }
        else OpenSettings();
    }

    private void OpenSettings()
    {
        // Brings an open settings window to the front instead of creating a second one; a form
        // that was closed and disposed is replaced.
        if (_settings is { IsDisposed: false }) { _settings.Activate(); return; }
        _settings = new SettingsForm(_svc);
        _settings.Show();
        _settings.Activate();
    }

    private void TestPrint()
    { var cfg = BridgeConfig.Load(); var (ok, msg) = _svc.TestPrint(cfg.PrinterName, cfg.CutFull); Balloon(ok ? "Test print sent" : "Test print failed", msg); }

    private void OpenLogFolder()
    { try { Directory.CreateDirectory(BridgeConfig.Dir); Process.Start("explorer.exe", BridgeConfig.Dir); } catch { } }

    /// <summary>
    /// After Start, _lastLine holds the last line logged during Start, because each loop logs
    /// synchronously up to its first await.
    /// </summary>
    private void ToggleRun()
    {
        if (_svc.Running) { _svc.Stop(); Balloon("Print Bridge stopped", ""); }
        else { _svc.Start(BridgeConfig.Load()); Balloon("Print Bridge started", _lastLine); }
    }

    private void Balloon(string title, string text)
    { try { _tray.BalloonTipTitle = title; _tray.BalloonTipText = text; _tray.ShowBalloonTip(3000); } catch { } }

    /// <summary>
    /// Stop cancels the loops before the icon is removed. ExitThread ends the message loop, which
    /// lets Main return and release the mutex.
    /// </summary>
    private void ExitApp()
    { _svc.Stop(); _tray.Visible = false; _tray.Dispose(); ExitThread(); }
}
