/*
 * Exercises the LAN listener of BridgeService in Offline mode over real HTTP on a free loopback
 * port. It covers ping, printing from JSON and plain text, raw escPos data, and the rejection of a
 * missing or wrong token and of an unknown path. Each test gets a fresh service and printer folder
 * from the constructor. By default the client sends the config's own ListenToken.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace MiviLin.Tests;

/// <summary>The LAN listener of BridgeService in Mode Offline, printing to the spooler stand-in.</summary>
public sealed class LanPrintTests : IDisposable
{
    readonly Printers _printers = new("Receipt", "Receipt");
    readonly BridgeService _svc = new();
    readonly HttpClient _http = new();
    readonly string _url;

    public LanPrintTests()
    {
        var port = Printers.FreePort();
        _url = $"http://127.0.0.1:{port}/";
        var cfg = new BridgeConfig { Mode = "Offline", ListenPort = port };
        _svc.Start(cfg);
        // ListenToken is not set in this config, so the header carries the config's default token,
        // and the service must accept that.
        _http.DefaultRequestHeaders.Add("X-Print-Token", cfg.ListenToken);
    }

    async Task<HttpStatusCode> Post(string body, string type, string path = "print") =>
        (await _http.PostAsync(_url + path, new StringContent(body, Encoding.UTF8, type))).StatusCode;

    [Fact]
    public async Task PingAnswersAndPrintPrintsEachCopyThenKicksTheDrawer()
    {
        using var ping = JsonDocument.Parse(await _http.GetStringAsync(_url + "ping"));
        // Comparing the raw JSON text also pins the property order. The printer reported is the
        // default Receipt, because the config names no printer.
        Assert.Equal("{\"ok\":true,\"printer\":\"Receipt\",\"service\":\"MiviLin\"}", ping.RootElement.GetRawText());

        Assert.Equal(HttpStatusCode.OK, await Post("{\"text\":\"Hi\",\"copies\":2,\"drawer\":true}", "application/json"));

        Assert.Equal(Printers.Receipt("Hi").Concat(Printers.Receipt("Hi")).Concat(Printers.DrawerKick), _printers.Printed("Receipt"));
    }

    [Fact]
    public async Task PlainTextPrintsAsTextAndEscPosIsSentUnchanged()
    {
        Assert.Equal(HttpStatusCode.OK, await Post("Plain", "text/plain"));
        Assert.Equal(HttpStatusCode.OK, await Post("{\"escPos\":\"G0BB\"}", "application/json"));

        // The escPos request adds exactly these three bytes after the plain-text receipt, with no
        // feed or cut appended.
        Assert.Equal(Printers.Receipt("Plain").Concat(new byte[] { 0x1B, 0x40, 0x41 }), _printers.Printed("Receipt"));
    }

    [Fact]
    public async Task WrongTokenGets403AndOtherPathsGet404()
    {
        // Removing the header first checks a request with no token; the same client then sends a
        // wrong token.
        _http.DefaultRequestHeaders.Remove("X-Print-Token");
        Assert.Equal(HttpStatusCode.Forbidden, await Post("Hi", "text/plain"));
        _http.DefaultRequestHeaders.Add("X-Print-Token", "wrong");
        Assert.Equal(HttpStatusCode.Forbidden, await Post("Hi", "text/plain"));
        // The wrong token is still set here, yet an unknown path is answered 404 rather than 403.
        Assert.Equal(HttpStatusCode.NotFound, await Post("Hi", "text/plain", "other"));

        Assert.Empty(_printers.Printed("Receipt"));
    }

    public void Dispose()
    {
        _svc.Stop();
        _http.Dispose();
        _printers.Dispose();
    }
}
