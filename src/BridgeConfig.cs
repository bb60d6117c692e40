using System;
using System.IO;
using System.Text.Json;

namespace MiviLin;

/// <summary>Settings persisted in ProgramData so every part of the program reads the same config.</summary>
public sealed class BridgeConfig
{
    // Both = poll server + listen on LAN. Online = poll only. Offline = listen only.
    public string Mode { get; set; } = "Both";
    public string ServerUrl { get; set; } = "https://retail-cloud.example";
    public string StoreApiKey { get; set; } = "";
    public string PrinterName { get; set; } = "";      // blank = Windows default
    public string AgentId { get; set; } = "";          // printer-alias on the server
    public int PollSeconds { get; set; } = 2;
    public bool CutFull { get; set; } = true;

    public int ListenPort { get; set; } = 9110;
    public string ListenHost { get; set; } = "+";      // "+" = all interfaces
    /// <summary>
    /// A file without this field gets a new random token on every load until saved; an empty string
    /// disables the token check.
    /// </summary>
    public string ListenToken { get; set; } = Guid.NewGuid().ToString("N"); // shared secret; random by default, blank = none
    public bool RunAtStartup { get; set; } = true;

    /// <summary>
    /// CloudPoll and LanListen are accepted as aliases of Online and Offline; any other value
    /// except Both runs neither loop.
    /// </summary>
    public bool DoPoll   => Mode is "Online" or "CloudPoll" or "Both";
    public bool DoListen => Mode is "Offline" or "LanListen" or "Both";

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Ralderen", "PrintBridge");
    public static string ConfigFile => Path.Combine(Dir, "config.json");
    public static string LogFile => Path.Combine(Dir, "printbridge.log");

    public static BridgeConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFile))
                return JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(ConfigFile)) ?? new();
        }
        catch { }
        // A missing, unreadable or unparsable file, or a JSON null, yields defaults and leaves the
        // file untouched.
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Listen-only needs no key; otherwise a blank key, or one starting with PASTE, counts as
    /// unset.
    /// </summary>
    public bool IsConfigured => (DoListen && !DoPoll) ||
        (!string.IsNullOrWhiteSpace(StoreApiKey) && !StoreApiKey.StartsWith("PASTE", StringComparison.OrdinalIgnoreCase));
}
