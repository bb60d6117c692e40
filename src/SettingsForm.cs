/*
 * Shows a fixed-size WinForms dialog that edits the bridge configuration, runs a test print and
 * applies changes to a BridgeService. It also includes a helper that registers the program to run
 * at logon. The constructor lays out the controls top to bottom with a shared vertical cursor. It
 * fills the printer list before loading the saved config, so the stored printer name can be found
 * among the items, and then wires the events. Saving reloads the stored config, overlays the
 * form's values, persists it, updates the Run entry and passes it to the service's Start. Service
 * log lines are appended on the UI thread until the form closes.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MiviLin;

/// <summary>The "Bridge Settings" window: mode (Both/Online/Offline), server + API key, receipt printer,
/// cut, LAN port + token, Windows-startup, test print, save & apply.</summary>
[SupportedOSPlatform("windows")]
public sealed class SettingsForm : Form
{
    private readonly BridgeService _svc;
    private readonly ComboBox _cboMode    = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtServer   = new();
    private readonly TextBox _txtKey      = new() { UseSystemPasswordChar = true };
    private readonly ComboBox _cboPrinter = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _btnRefresh   = new() { Text = "Refresh" };
    private readonly CheckBox _chkCut     = new() { Text = "Cut paper after each receipt" };
    /// <summary>
    /// The bounds match the TCP port range. 9110 only lasts until LoadConfig sets the stored port.
    /// </summary>
    private readonly NumericUpDown _numPort = new() { Minimum = 1, Maximum = 65535, Value = 9110 };
    private readonly TextBox _txtToken    = new();
    private readonly Button _btnFixLan    = new() { Text = "Fix LAN permission (admin)" };
    private readonly CheckBox _chkStartup = new() { Text = "Start automatically when Windows starts" };
    private readonly Button _btnTest      = new() { Text = "Test Print" };
    private readonly Button _btnSave      = new() { Text = "Save && Apply" };
    private readonly Label _lblStatus     = new() { AutoSize = false, ForeColor = Color.DimGray };
    private readonly TextBox _txtLog      = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        Font = new Font("Consolas", 8.5f),
    };
    /// <summary>
    /// Holds the pixel row where the next control goes; BuildLayout advances it after each row,
    /// heading or button line.
    /// </summary>
    private int _y = 16;   // layout cursor

    public SettingsForm(BridgeService svc)
    {
        _svc = svc;
        Text = "MiviLin — Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 620);
        Font = new Font("Segoe UI", 9f);
        BuildLayout();
        // Must follow LoadPrinters, because LoadConfig looks up the saved printer name among the
        // list items.
        LoadPrinters();
        LoadConfig();

        _cboMode.SelectedIndexChanged += (_, _) => UpdateEnabled();
        _btnRefresh.Click += (_, _) => LoadPrinters();
        _btnTest.Click += (_, _) => OnTest();
        _btnSave.Click += (_, _) => OnSave();
        _btnFixLan.Click += (_, _) => OnFixLan();
        _svc.Log += AppendLog;
        // Unsubscribing on close stops the service from calling into a disposed form.
        FormClosed += (_, _) => _svc.Log -= AppendLog;
    }

    // ------------------------------------------------------------------ layout helpers
    private void Row(Control label, Control input, int inputW = 360, Control? extra = null)
    {
        // Labels are 150 px wide at x=16, nudged 3 px down to line up with the input at x=172. An
        // extra control sits 8 px right of the input; with inputW 250, Refresh starts at x=430.
        label.SetBounds(16, _y + 3, 150, 20);
        input.SetBounds(172, _y, inputW, 24);
        Controls.Add(label);
        Controls.Add(input);
        if (extra is not null)
        {
            extra.SetBounds(172 + inputW + 8, _y - 1, 110, 26);
            Controls.Add(extra);
        }
        // Each row uses 34 px of height.
        _y += 34;
    }

    private void BuildLayout()
    {
        var hdr = new Label
        {
            Text = "Configure how this PC prints receipts.",
            AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        };
        hdr.SetBounds(16, _y, 520, 22);
        Controls.Add(hdr);
        _y += 34;

        // Item order is shared with ModeValue and LoadConfig: index 0 is Both, 1 is Online, 2 is
        // Offline.
        _cboMode.Items.AddRange(new object[] { "Both (online + offline)", "Online only (cloud)", "Offline only (LAN)" });
        Row(new Label { Text = "Mode" }, _cboMode);

        // -------- online
        var hOnline = new Label
        {
            Text = "Online (cloud printing)", Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.SteelBlue, AutoSize = true,
        };
        hOnline.SetBounds(16, _y, 300, 18);
        Controls.Add(hOnline);
        _y += 24;
        Row(new Label { Text = "Server URL" }, _txtServer);
        Row(new Label { Text = "Store API key" }, _txtKey);

        // -------- printer (shared by online and offline)
        var hPrinter = new Label
        {
            Text = "Printer", Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.SteelBlue, AutoSize = true,
        };
        hPrinter.SetBounds(16, _y, 300, 18);
        Controls.Add(hPrinter);
        _y += 24;
        Row(new Label { Text = "Receipt printer" }, _cboPrinter, 250, _btnRefresh);
        _chkCut.SetBounds(172, _y, 360, 22);
        Controls.Add(_chkCut);
        _y += 30;

        // -------- offline
        var hOffline = new Label
        {
            Text = "Offline (LAN) — for the on-device POS", Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.SteelBlue, AutoSize = true,
        };
        hOffline.SetBounds(16, _y, 360, 18);
        Controls.Add(hOffline);
        _y += 24;
        Row(new Label { Text = "LAN port" }, _numPort, 100);
        Row(new Label { Text = "LAN token (optional)" }, _txtToken);
        _btnFixLan.SetBounds(172, _y, 220, 26);
        Controls.Add(_btnFixLan);
        _y += 36;

        // -------- startup + buttons
        _chkStartup.SetBounds(16, _y, 400, 22);
        Controls.Add(_chkStartup);
        _y += 34;
        _btnTest.SetBounds(16, _y, 150, 32);
        _btnSave.SetBounds(176, _y, 150, 32);
        _btnSave.BackColor = Color.FromArgb(0, 120, 110);
        _btnSave.ForeColor = Color.White;
        _btnSave.FlatStyle = FlatStyle.Flat;
        Controls.Add(_btnTest);
        Controls.Add(_btnSave);
        _lblStatus.SetBounds(336, _y + 6, 210, 20);
        Controls.Add(_lblStatus);
        // After this step _y is 468 (16 plus headers, rows and spacing), so the log box below is
        // 528 px wide and 620 − 468 − 12 = 140 px high.
        _y += 42;

        // -------- log
        _txtLog.SetBounds(16, _y, ClientSize.Width - 32, ClientSize.Height - _y - 12);
        _txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(_txtLog);
    }

    private void LoadPrinters()
    {
        var chosen = _cboPrinter.SelectedItem;
        // Clearing drops the selection, so the current item is captured first.
        _cboPrinter.Items.Clear();
        // Index 0 is a placeholder that PrinterValue turns into an empty name.
        _cboPrinter.Items.Add("(Windows default printer)");
        try
        {
            // If enumeration throws, the list holds only the placeholder.
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                _cboPrinter.Items.Add(p);
        }
        catch { /* ignore */ }
        // A refresh keeps the chosen printer while it is still installed; else the placeholder is
        // selected.
        if (chosen is not null) _cboPrinter.SelectedItem = chosen;
        if (_cboPrinter.SelectedIndex < 0) _cboPrinter.SelectedIndex = 0;
    }

    private void LoadConfig()
    {
        var c = BridgeConfig.Load();
        // CloudPoll and LanListen are accepted as aliases, and any other value, empty included,
        // shows as Both. The next save writes back Online, Offline or Both.
        _cboMode.SelectedIndex = c.Mode switch
        {
            "Online" or "CloudPoll" => 1,
            "Offline" or "LanListen" => 2,
            _ => 0,
        };
        _txtServer.Text = c.ServerUrl;
        // A stored key starting with PASTE counts as a placeholder and is shown empty.
        _txtKey.Text = c.StoreApiKey.StartsWith("PASTE", StringComparison.OrdinalIgnoreCase) ? "" : c.StoreApiKey;
        _chkCut.Checked = c.CutFull;
        // Clamped because setting NumericUpDown.Value outside Minimum..Maximum throws
        // ArgumentOutOfRangeException.
        _numPort.Value = Math.Clamp(c.ListenPort, 1, 65535);
        _txtToken.Text = c.ListenToken;
        _chkStartup.Checked = c.RunAtStartup;

        // A blank name, or one that is no longer installed, selects the placeholder, so the next
        // save stores an empty printer name.
        int idx = string.IsNullOrWhiteSpace(c.PrinterName) ? 0 : _cboPrinter.Items.IndexOf(c.PrinterName);
        _cboPrinter.SelectedIndex = idx >= 0 ? idx : 0;

        UpdateEnabled();
        _lblStatus.Text = _svc.Running ? "● Running" : "○ Stopped";
        _lblStatus.ForeColor = _svc.Running ? Color.SeaGreen : Color.DimGray;
    }

    private string ModeValue() => _cboMode.SelectedIndex switch { 1 => "Online", 2 => "Offline", _ => "Both" };
    /// <summary>
    /// No selection or the placeholder maps to ""; otherwise the item's text is the printer name.
    /// </summary>
    private string PrinterValue() => _cboPrinter.SelectedIndex <= 0 ? "" : _cboPrinter.SelectedItem!.ToString()!;

    private void UpdateEnabled()
    {
        string m = ModeValue();
        bool online = m is "Online" or "Both";
        bool offline = m is "Offline" or "Both";
        // Both enables both groups. The printer and cut settings serve every mode and are never
        // disabled here.
        _txtServer.Enabled = _txtKey.Enabled = online;
        _numPort.Enabled = _txtToken.Enabled = _btnFixLan.Enabled = offline;
    }

    // ------------------------------------------------------------------ logic
    private BridgeConfig CollectConfig()
    {
        // Starting from the stored config keeps any settings this form does not show.
        var c = BridgeConfig.Load();
        c.Mode = ModeValue();
        // A blank server field falls back to the built-in URL; the other text fields are trimmed.
        c.ServerUrl = string.IsNullOrWhiteSpace(_txtServer.Text) ? "https://retail-cloud.example" : _txtServer.Text.Trim();
        c.StoreApiKey = _txtKey.Text.Trim();
        c.PrinterName = PrinterValue();
        c.CutFull = _chkCut.Checked;
        c.ListenPort = (int)_numPort.Value;
        c.ListenToken = _txtToken.Text.Trim();
        c.RunAtStartup = _chkStartup.Checked;
        return c;
    }

    private void OnTest()
    {
        // TestPrint runs synchronously on the UI thread with the current, unsaved printer and cut
        // choices, and the button is disabled meanwhile.
        _btnTest.Enabled = false;
        var (ok, msg) = _svc.TestPrint(PrinterValue(), _chkCut.Checked);
        _btnTest.Enabled = true;
        MessageBox.Show(this, msg, ok ? "Test print sent" : "Test print failed",
            MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void OnSave()
    {
        var c = CollectConfig();
        // When DoPoll is set and the key is blank, nothing is saved or applied.
        if (c.DoPoll && string.IsNullOrWhiteSpace(c.StoreApiKey))
        {
            MessageBox.Show(this, "Online mode needs the Store API key (Admin → Store Sync → your store).",
                "Store API key required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The config is persisted first, then the logon entry is updated, then the config goes to
        // the service. The label then reflects the service's Running state.
        c.Save();
        StartupRegistry.Set(c.RunAtStartup);
        _svc.Start(c);
        _lblStatus.Text = _svc.Running ? "● Running" : "○ Stopped";
        _lblStatus.ForeColor = _svc.Running ? Color.SeaGreen : Color.DimGray;
        AppendLog($"[{DateTime.Now:HH:mm:ss}] Settings saved and applied.");
    }

    private void OnFixLan()
    {
        int port = (int)_numPort.Value;
        string args = $"http add urlacl url=http://+:{port}/ user=Everyone";
        try
        {
            // ShellExecute with the runas verb requests elevation. Refusing the prompt raises the
            // Win32Exception caught below.
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args)
            { UseShellExecute = true, Verb = "runas" };
            var netsh = System.Diagnostics.Process.Start(psi); netsh?.WaitForExit();
            // A nonzero exit code shows netsh refused the reservation, and the command is offered
            // for manual use.
            if (netsh is { ExitCode: not 0 })
            { MessageBox.Show(this, $"netsh failed (exit code {netsh.ExitCode}); LAN permission was not granted.\nRun this in an admin command prompt:\n\n  netsh " + args, "LAN permission", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            MessageBox.Show(this, $"LAN permission granted for port {port}.\nClick Save && Apply to (re)start listening.",
                "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "Cancelled. The one-time admin step is needed only for LAN (offline) printing.\nYou can also run this in an admin command prompt:\n\n  netsh " + args,
                "LAN permission", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void AppendLog(string line)
    {
        // Log events may arrive after disposal or from non-UI threads.
        if (IsDisposed) return;
        // Off the UI thread the call is re-posted with BeginInvoke. If posting throws, for example
        // once the handle is gone, the line is dropped.
        if (InvokeRequired) { try { BeginInvoke(() => AppendLog(line)); } catch { } return; }
        // Past 20000 characters only the whole lines of the last 10000 are kept. This bounds
        // memory.
        if (_txtLog.TextLength > 20000) { var t = _txtLog.Text; _txtLog.Text = t[(t.IndexOf('\n', t.Length - 10001) + 1)..]; }
        // In the trim above, 25000 characters start the newline search at index 14999 and keep
        // what follows that newline. With no newline there, IndexOf returns -1 and the whole text
        // stays.
        _txtLog.AppendText(line + Environment.NewLine);
    }
}

/// <summary>Starts the bridge at Windows logon via the per-user Run registry key.</summary>
[SupportedOSPlatform("windows")]
internal static class StartupRegistry
{
    /// <summary>
    /// Values under this per-user key run at logon, and the program's entry uses the name in Name.
    /// </summary>
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "MiviLin";

    public static void Set(bool on)
    {
        try
        {
            // The key is opened writable. A missing key changes nothing, and any registry error is
            // swallowed, so OnSave carries on.
            using var k = Registry.CurrentUser.OpenSubKey(Key, true);
            if (k is null) return;
            // The path is quoted so a location containing spaces is read as one command.
            if (on) k.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
            else k.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch { /* ignore */ }
    }
}
