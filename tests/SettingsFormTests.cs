/*
 * Opens SettingsForm on the shared UI thread with no config file and the printers Receipt and
 * Kitchen. It then works the form's controls by type and position to check what Save && Apply
 * writes and starts. The result is checked through the JSON file, the current user's Run registry
 * value and a ping of the restarted LAN listener. The live log is checked to be cut back to whole
 * lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiviLin.Tests;

/// <summary>The Settings window as the tray opens it. Needs the printers Receipt and Kitchen installed (stubs/printers).</summary>
public sealed class SettingsFormTests : IDisposable
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    readonly Printers _printers = new("Receipt", "Receipt", "Kitchen");
    readonly BridgeService _svc = new();
    SettingsForm _form = null!;

    public SettingsFormTests()
    {
        // Deleting the config makes the form open on defaults, and the saved server URL assertion
        // relies on that.
        File.Delete(BridgeConfig.ConfigFile);
        Registry.CurrentUser.CreateSubKey(RunKey)!.Dispose(); // Windows always has the Run key
        UiThread.Run(() => { _form = new SettingsForm(_svc); _form.Show(); });
    }

    /// <summary>
    /// Controls are picked by type and by their order in the Controls collection, so reordering the
    /// form changes which field each index reaches.
    /// </summary>
    T Find<T>(int index = 0) where T : Control => _form.Controls.OfType<T>().ElementAt(index);
    Button Button(string text) => _form.Controls.OfType<Button>().Single(b => b.Text == text);

    static object? RunValue()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey)!;
        return run.GetValue("MiviLin");
    }

    [Fact]
    public void SaveAndApplySavesEachFieldSetsStartupAndRestartsTheService() => UiThread.Run(() =>
    {
        var port = Printers.FreePort();
        Find<ComboBox>(0).SelectedIndex = 2; // Offline only (LAN)
        // A blank URL is saved as the default server URL, not as blank.
        Find<TextBox>(0).Text = " ";         // Server URL
        Find<ComboBox>(1).SelectedItem = "Kitchen";
        // Refresh reloads the printer list, and Kitchen is still expected in the saved file
        // afterwards, so the selection must survive the refresh.
        Button("Refresh").PerformClick();
        Find<CheckBox>(0).Checked = false;  // cut
        Find<NumericUpDown>().Value = port;
        Find<TextBox>(2).Text = "tok";       // LAN token
        Find<CheckBox>(1).Checked = true;   // startup

        Button("Save && Apply").PerformClick();

        var saved = JsonDocument.Parse(File.ReadAllText(BridgeConfig.ConfigFile)).RootElement;
        Assert.Equal(("Offline", "https://retail-cloud.example", "Kitchen", false, port, "tok", true),
            (saved.GetProperty("Mode").GetString(), saved.GetProperty("ServerUrl").GetString(), saved.GetProperty("PrinterName").GetString(),
             saved.GetProperty("CutFull").GetBoolean(), saved.GetProperty("ListenPort").GetInt32(), saved.GetProperty("ListenToken").GetString(),
             saved.GetProperty("RunAtStartup").GetBoolean()));
        // The Run value is the running executable's path wrapped in double quotes.
        Assert.Equal("\"" + Process.GetCurrentProcess().MainModule!.FileName + "\"", RunValue());
        // A ping on the chosen port shows that the service was restarted with the new port and
        // printer.
        Assert.Contains("\"printer\":\"Kitchen\"", UiThread.Ping(port));

        Find<CheckBox>(1).Checked = false;
        Button("Save && Apply").PerformClick();

        // Unticking startup and saving again removes the Run value.
        Assert.Null(RunValue());
    });

    [Fact]
    public void LiveLogKeepsOnlyWholeLinesWhenItIsCut() => UiThread.Run(() =>
    {
        // Gone has no printer file, so every test print fails and logs a line.
        for (var i = 0; i < 300; i++) _svc.TestPrint("Gone", true); // each logs a line of the same length

        var log = Find<TextBox>(3).Text;
        // The box must end up holding between 10,000 and 20,000 characters, and the leading
        // bracket shows the cut fell at the start of a line.
        Assert.InRange(log.Length, 10000, 20000);
        Assert.StartsWith("[", log);
    });

    public void Dispose()
    {
        UiThread.Run(_form.Close);
        _svc.Stop();
        _printers.Dispose();
    }
}
