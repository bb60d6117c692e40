/*
 * Builds TrayContext on the shared UI thread and drives it through its tray menu, which it reaches
 * by reading the private _tray NotifyIcon through reflection. With a saved Offline config,
 * TrayContext should start the listener and print to the saved printer; with no config it should
 * open Settings. Dispose exits through the menu and then closes any forms still open.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MiviLin.Tests;

/// <summary>TrayContext as Main creates it; each test leaves it through the tray menu's Exit.</summary>
public sealed class TrayContextTests : IDisposable
{
    readonly Printers _printers = new("Receipt", "Receipt", "Kitchen");
    TrayContext _tray = null!;

    /// <summary>
    /// Each test starts with no config file, and the first test saves its own.
    /// </summary>
    public TrayContextTests() => System.IO.File.Delete(BridgeConfig.ConfigFile);

    void Click(string item)
    {
        // The lookup uses the field name _tray as a string, so renaming that field breaks every
        // test here.
        var icon = (NotifyIcon)typeof(TrayContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_tray);
        icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
    }

    [Fact]
    public void ConfiguredStartsTheBridgeAndTestPrintUsesTheSavedPrinter() => UiThread.Run(() =>
    {
        var port = Printers.FreePort();
        new BridgeConfig { Mode = "Offline", ListenPort = port, PrinterName = "Kitchen", RunAtStartup = false }.Save();

        _tray = new TrayContext();

        // The ping shows the listener started on the saved port with the saved printer.
        Assert.Contains("\"printer\":\"Kitchen\"", UiThread.Ping(port));
        Click("Test print");
        Assert.StartsWith("      RALDEREN RETAIL", Encoding.UTF8.GetString(_printers.Printed("Kitchen")));
    });

    [Fact]
    public void WithNoConfigItOpensSettings() => UiThread.Run(() =>
    {
        _tray = new TrayContext();

        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is SettingsForm);
    });

    public void Dispose()
    {
        UiThread.Run(() =>
        {
            Click("Exit");
            // ToList copies OpenForms first, because closing a form removes it from the collection
            // being iterated.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        });
        _printers.Dispose();
    }
}
