/*
 * Checks that BridgeConfig survives a save and load through config.json, how Mode and the store
 * key decide IsConfigured, DoPoll and DoListen, and that an unreadable file falls back to
 * defaults. The tests use the real config file rather than a temporary one, which is why test
 * parallelization is turned off for the whole assembly.
 */
using System.IO;
using MiviLin;
using Xunit;

// Every test shares config.json in BridgeConfig.Dir, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiviLin.Tests;

public class BridgeConfigTests
{
    [Fact]
    public void SaveThenLoadGivesBackTheSavedValues()
    {
        // Save writes the shared config.json, so this round trip depends on no other test touching
        // that file while it runs.
        new BridgeConfig { Mode = "Online", ServerUrl = "http://127.0.0.1:1", StoreApiKey = "k1", PrinterName = "Kitchen",
            AgentId = "till-2", PollSeconds = 5, CutFull = false, ListenPort = 9300, ListenToken = "t", RunAtStartup = false }.Save();

        var c = BridgeConfig.Load();

        // All ten fields are compared as one tuple, so one dropped or misread field fails the
        // test, and the message shows both tuples in full.
        Assert.Equal(("Online", "http://127.0.0.1:1", "k1", "Kitchen", "till-2", 5, false, 9300, "t", false),
            (c.Mode, c.ServerUrl, c.StoreApiKey, c.PrinterName, c.AgentId, c.PollSeconds, c.CutFull, c.ListenPort, c.ListenToken, c.RunAtStartup));
    }

    /// <summary>
    /// Offline needs no key; in the other modes a blank key, a whitespace-only key or the
    /// placeholder text all count as not configured, while Both with real-key is configured.
    /// </summary>
    [Theory]
    [InlineData("Offline", "", true)]
    [InlineData("Both", "", false)]
    [InlineData("Online", "  ", false)]
    [InlineData("Online", "paste your key here", false)]
    [InlineData("Both", "real-key", true)]
    public void IsConfiguredNeedsARealKeyUnlessOfflineOnly(string mode, string key, bool configured) =>
        Assert.Equal(configured, new BridgeConfig { Mode = mode, StoreApiKey = key }.IsConfigured);

    /// <summary>
    /// CloudPoll and LanListen are accepted as modes next to Both, Online and Offline, and they
    /// turn on polling only and listening only respectively.
    /// </summary>
    [Theory]
    [InlineData("Both", true, true)]
    [InlineData("Online", true, false)]
    [InlineData("Offline", false, true)]
    [InlineData("CloudPoll", true, false)]
    [InlineData("LanListen", false, true)]
    public void ModeSetsWhatRuns(string mode, bool poll, bool listen)
    {
        var c = new BridgeConfig { Mode = mode };
        Assert.Equal((poll, listen), (c.DoPoll, c.DoListen));
    }

    [Fact]
    public void ConfigThatIsNotJsonLoadsTheDefaults()
    {
        // Dir may not exist yet on a fresh machine, so it is created before the broken file is
        // written.
        Directory.CreateDirectory(BridgeConfig.Dir);
        File.WriteAllText(BridgeConfig.ConfigFile, "not json {");

        var c = BridgeConfig.Load();

        // Rather than throwing, Load gives back the defaults: Mode Both, the default server URL
        // and listen port 9110.
        Assert.Equal(("Both", "https://retail-cloud.example", 9110), (c.Mode, c.ServerUrl, c.ListenPort));
    }
}
