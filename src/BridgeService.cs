/*
 * Forwards print jobs to a local printer from two sources that can run side by side. One is a loop
 * that polls a server over HTTP and acknowledges each job; the other is an HttpListener that
 * accepts jobs posted on the LAN. Start resolves the printer once and launches whichever loops the
 * config enables, all sharing one cancellation token that Stop cancels. Both paths end in
 * PrintPayload, which turns either Base64 raw bytes or plain text into a byte buffer and sends it
 * through RawPrinter once per copy. Each status message goes through Emit, which appends it to the
 * shared log file and raises Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace MiviLin;

/// <summary>Cloud-poll + LAN-listener forwarding.</summary>
[SupportedOSPlatform("windows")]
public sealed class BridgeService
{
    /// <summary>
    /// Case-insensitive names let camelCase JSON bind to these PascalCase properties. Null
    /// properties are dropped when writing, so an ack with no error omits that field.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Sent as its own raw job after all copies, only when a job sets Drawer.
    /// </summary>
    static readonly byte[] DrawerKick = { 0x10, 0x14, 0x01, 0x00, 0x19, 0x19 };

    private CancellationTokenSource? _cts;
    private Task? _run;

    public event Action<string>? Log;
    public string ResolvedPrinter { get; private set; } = "";
    /// <summary>
    /// Reads false once Stop has cleared _run, even while cancelled loops are still winding down.
    /// </summary>
    public bool Running => _run is { IsCompleted: false };

    public void Start(BridgeConfig cfg)
    {
        // Calling Start again cancels the previous loops before new ones are created; it does not
        // wait for them to finish.
        Stop();
        var printer = string.IsNullOrWhiteSpace(cfg.PrinterName) ? RawPrinter.GetDefaultPrinterName() : cfg.PrinterName.Trim();
        ResolvedPrinter = printer;
        // Returns with _run still null from Stop, so Running reports false.
        if (string.IsNullOrWhiteSpace(printer)) { Emit("Not started: no printer selected and no Windows default printer."); return; }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var tasks = new List<Task>();
        Emit($"Starting — mode={cfg.Mode}, printer={printer}");
        if (cfg.DoPoll)   tasks.Add(RunCloudPoll(printer, cfg, ct));
        if (cfg.DoListen) tasks.Add(RunLanListener(printer, cfg, ct));
        // If Mode enables neither loop, WhenAll over an empty list is already complete, so Running
        // reports false.
        _run = Task.WhenAll(tasks);
    }

    public void Stop() { try { _cts?.Cancel(); } catch { } _cts = null; _run = null; }

    public (bool ok, string message) TestPrint(string printerName, bool cutFull)
    {
        var printer = string.IsNullOrWhiteSpace(printerName) ? RawPrinter.GetDefaultPrinterName() : printerName.Trim();
        if (string.IsNullOrWhiteSpace(printer)) return (false, "No printer selected and no Windows default printer found.");
        try
        {
            // Passes no Base64 data and one copy, so BuildBytes uses the sample text; a test never
            // opens the drawer.
            PrintPayload(printer, SampleReceipt(), null, 1, drawer: false, cutFull: cutFull, docName: "Ralderen test print");
            Emit("Test print sent to " + printer);
            return (true, $"Test receipt sent to '{printer}'. Check the paper.");
        }
        catch (Exception ex) { Emit("Test print FAILED: " + ex.Message); return (false, ex.Message); }
    }

    /// <summary>
    /// The time stamp is taken on each call, so every test receipt shows when it was printed.
    /// </summary>
    private static string SampleReceipt() =>
        "      RALDEREN RETAIL\n" +
        "     Print Bridge test\n" +
        "--------------------------\n" +
        "Sample Item          100.00\n" +
        "Another Item          45.50\n" +
        "--------------------------\n" +
        "TOTAL                145.50\n\n" +
        "  If you can read this,\n" +
        "  printing is working.\n" +
        $"  {DateTime.Now:yyyy-MM-dd HH:mm}\n";

    // ---------------- CLOUD POLL ----------------

    private async Task RunCloudPoll(string printer, BridgeConfig cfg, CancellationToken ct)
    {
        var agent = string.IsNullOrWhiteSpace(cfg.AgentId) ? Environment.MachineName : cfg.AgentId.Trim();
        Emit($"CloudPoll: {cfg.ServerUrl}  (agent {agent})");
        // TrimEnd plus one trailing slash makes relative paths such as api/sync/print-next resolve
        // under any path in ServerUrl; without the slash, Uri resolution would replace the last
        // segment.
        using var http = new HttpClient { BaseAddress = new Uri(cfg.ServerUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Add("X-Store-ApiKey", cfg.StoreApiKey.Trim());
        http.DefaultRequestHeaders.Add("X-Agent-Id", agent);

        // A PollSeconds of zero or less becomes 1. Each failure doubles backoff, capped at 30, so
        // a base of 2 gives waits of 4, 8, 16, 30, 30.
        var basePoll = Math.Max(1, cfg.PollSeconds);
        var backoff = basePoll;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var resp = await http.GetAsync("api/sync/print-next", ct);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Emit("CloudPoll AUTH FAILED (401): Store API key rejected. Re-copy it from Admin → Store Sync.");
                    // A 401 doubles the backoff like any other failure, and the loop keeps
                    // retrying rather than stopping.
                    await Delay(Math.Min(30, backoff = Math.Min(30, backoff * 2)), ct);
                    continue;
                }
                if (!resp.IsSuccessStatusCode) { Emit($"CloudPoll server {(int)resp.StatusCode} — retry in {Math.Min(30, backoff = Math.Min(30, backoff * 2))}s"); await Delay(Math.Min(30, backoff), ct); continue; }
                // Any successful response resets the backoff, so one good poll after an outage
                // returns to the normal interval.
                backoff = basePoll;

                var env = JsonSerializer.Deserialize<NextEnvelope>(await resp.Content.ReadAsStringAsync(ct), JsonOpts);
                // A null body or a missing job means nothing is queued, so the loop waits the base
                // interval before asking again.
                if (env?.Job is null) { await Delay(basePoll, ct); continue; }
                var job = env.Job;
                Emit($"job #{job.Id} [{job.Type}] copies={job.Copies}");

                // Print errors are caught here so the job is still acknowledged with ok false and
                // the message, instead of reaching the outer catch, which would skip the ack.
                bool ok = true; string? err = null;
                try { PrintPayload(printer, job.Text, job.EscPos, job.Copies, job.Drawer, cfg.CutFull, $"MyRetail #{job.Id}"); }
                catch (Exception ex) { ok = false; err = ex.Message; Emit($"  PRINT FAILED #{job.Id}: {ex.Message}"); }

                // A failed ack is only logged. The loop then polls again at once with no delay, so
                // queued jobs are fetched back to back.
                try
                {
                    var ackJson = JsonSerializer.Serialize(new AckReq(job.Id, ok, err), JsonOpts);
                    using var content = new StringContent(ackJson, Encoding.UTF8, "application/json");
                    var ackResp = await http.PostAsync("api/sync/print-ack", content, ct);
                    if (ok && ackResp.IsSuccessStatusCode) Emit($"  printed #{job.Id} OK");
                    else if (!ackResp.IsSuccessStatusCode) Emit($"  ack #{job.Id} returned {(int)ackResp.StatusCode}");
                }
                catch (Exception ex) { Emit($"  ack #{job.Id} failed: {ex.Message}"); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Emit($"CloudPoll error: {ex.Message} — retry in {Math.Min(30, backoff = Math.Min(30, backoff * 2))}s"); await Delay(Math.Min(30, backoff), ct); }
        }
        // Delay swallows cancellation, so a Stop during a wait ends the loop through the while
        // condition and still logs this line.
        Emit("CloudPoll stopped.");
    }

    // ---------------- LAN LISTENER ----------------

    private async Task RunLanListener(string printer, BridgeConfig cfg, CancellationToken ct)
    {
        // A port of zero or less falls back to 9110. A blank host falls back to "+", which
        // HttpListener treats as every host name.
        var port = cfg.ListenPort <= 0 ? 9110 : cfg.ListenPort;
        var host = string.IsNullOrWhiteSpace(cfg.ListenHost) ? "+" : cfg.ListenHost.Trim();
        var prefix = $"http://{host}:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        // Start throws HttpListenerException when the prefix cannot be registered, for example
        // when the URL reservation is missing; the listener then gives up instead of retrying.
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            Emit($"LanListen could NOT bind {prefix} — {ex.Message}");
            Emit("  Click 'Fix LAN permission' in Settings (grants the one-time URL reservation), then Save & Restart.");
            return;
        }
        Emit($"LanListen: listening on port {port}  (POST /print, GET /ping){(string.IsNullOrEmpty(cfg.ListenToken) ? "" : "  [token required]")}");

        // GetContextAsync takes no token, so cancellation stops the listener instead; the pending
        // call then throws and the catch below breaks the loop.
        using var reg = ct.Register(() => { try { listener.Stop(); } catch { } });
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { break; } // listener closed
            // Each request runs on a thread-pool task that is not awaited, so a slow print never
            // blocks accepting the next request, and separate requests may print in parallel.
            _ = Task.Run(() => HandleHttp(ctx, printer, cfg), ct);
        }
        try { listener.Close(); } catch { }
        Emit("LanListen stopped.");
    }

    private void HandleHttp(HttpListenerContext ctx, string printer, BridgeConfig cfg)
    {
        var req = ctx.Request; var resp = ctx.Response;
        // The CORS headers go on every response, errors included, so a page from another origin
        // can read the reply and send X-Print-Token.
        resp.AddHeader("Access-Control-Allow-Origin", "*");
        resp.AddHeader("Access-Control-Allow-Headers", "Content-Type, X-Print-Token");

        try
        {
            // Trailing slashes are trimmed and case is ignored, so /PRINT/ matches /print and the
            // root path becomes empty.
            var path = (req.Url?.AbsolutePath ?? "").TrimEnd('/').ToLowerInvariant();
            // Answers the browser preflight. OPTIONS and GET requests never reach the token check.
            if (req.HttpMethod == "OPTIONS") { WriteJson(resp, 204, new { }); return; }
            if (req.HttpMethod == "GET" && (path == "/ping" || path == "")) { WriteJson(resp, 200, new { ok = true, printer, service = "MiviLin" }); return; }
            if (req.HttpMethod != "POST" || path != "/print") { WriteJson(resp, 404, new { ok = false, error = "POST /print or GET /ping" }); return; }

            // A blank ListenToken turns the check off; otherwise the header must match exactly,
            // case included.
            if (!string.IsNullOrEmpty(cfg.ListenToken))
            { var got = req.Headers["X-Print-Token"]; if (!string.Equals(got, cfg.ListenToken, StringComparison.Ordinal)) { WriteJson(resp, 403, new { ok = false, error = "bad or missing X-Print-Token" }); return; } }

            string body;
            // Decodes with the request's declared encoding, or UTF-8 when none is given.
            using (var sr = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8)) body = sr.ReadToEnd();

            string? text = null, escpos = null; int copies = 1; bool drawer = false;
            var contentType = req.ContentType ?? "";
            // The body is parsed as a PrintJob when the content type mentions json or the body
            // starts with a brace; anything else is printed as plain text. Malformed JSON throws
            // and becomes the 500 below.
            if (contentType.Contains("json", StringComparison.OrdinalIgnoreCase) || body.TrimStart().StartsWith("{"))
            { var j = JsonSerializer.Deserialize<PrintJob>(body, JsonOpts); text = j?.Text; escpos = j?.EscPos; copies = j?.Copies ?? 1; drawer = j?.Drawer ?? false; }
            else text = body;

            // JSON with neither Text nor EscPos prints an empty body followed by the trailer from
            // BuildBytes.
            PrintPayload(printer, text, escpos, copies, drawer, cfg.CutFull, "MyRetail LAN print");
            Emit($"LAN print OK (copies={copies}, from {req.RemoteEndPoint})");
            WriteJson(resp, 200, new { ok = true });
        }
        catch (Exception ex)
        {
            Emit("LAN print FAILED: " + ex.Message);
            // The write can throw if the client has already gone away, and that error is ignored.
            try { WriteJson(resp, 500, new { ok = false, error = ex.Message }); } catch { }
        }
    }

    private static void WriteJson(HttpListenerResponse resp, int status, object payload)
    {
        resp.StatusCode = status; resp.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOpts));
        // Setting the length, writing and closing the stream completes the response; each branch
        // of HandleHttp ends this way.
        resp.ContentLength64 = bytes.Length; resp.OutputStream.Write(bytes, 0, bytes.Length); resp.OutputStream.Close();
    }

    // ---------------- PRINT ----------------

    private static void PrintPayload(string printer, string? text, string? escpos, int copies, bool drawer, bool cutFull, string docName)
    {
        var bytes = BuildBytes(text, escpos, cutFull);
        // Copies below 1 still print once. Each copy is a separate spooler job, so copies 3 sends
        // the same buffer three times.
        for (int i = 0; i < Math.Max(1, copies); i++) RawPrinter.Send(printer, bytes, docName);
        if (drawer) RawPrinter.Send(printer, DrawerKick, docName + " (drawer)");
    }

    private static byte[] BuildBytes(string? text, string? escpos, bool cutFull)
    {
        // Base64 data takes priority over text, and an empty string counts as absent. If decoding
        // fails, the filter falls back to text only when text is present; with no text, the
        // FormatException reaches the caller.
        if (!string.IsNullOrEmpty(escpos)) { try { return Convert.FromBase64String(escpos); } catch when (!string.IsNullOrEmpty(text)) { } }
        var body = new List<byte>();
        // Null text becomes an empty body.
        body.AddRange(Encoding.UTF8.GetBytes(text ?? ""));
        // Only text payloads get this fixed trailer; decoded Base64 bytes are sent as they are.
        body.AddRange(new byte[] { 0x0A, 0x0A, 0x0A });
        // The final byte is 0x00 when cutFull is true and 0x01 otherwise.
        body.AddRange(new byte[] { 0x1D, 0x56, cutFull ? (byte)0x00 : (byte)0x01 });
        return body.ToArray();
    }

    /// <summary>
    /// Cancellation ends the wait early without throwing, and the loops check the token themselves.
    /// </summary>
    private static async Task Delay(int seconds, CancellationToken ct)
    { try { await Task.Delay(TimeSpan.FromSeconds(seconds), ct); } catch (OperationCanceledException) { } }

    private void Emit(string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        // Log file failures are ignored so logging never stops printing. Log fires on whichever
        // thread called Emit, including thread-pool threads from the listener.
        try { Directory.CreateDirectory(BridgeConfig.Dir); File.AppendAllText(BridgeConfig.LogFile, line + Environment.NewLine); } catch { }
        Log?.Invoke(line);
    }
}

/// <summary>
/// A missing or null Job in the poll response means nothing is queued.
/// </summary>
internal sealed class NextEnvelope { public PrintJob? Job { get; set; } }
internal sealed class PrintJob
{
    public long Id { get; set; }
    public string Type { get; set; } = "RECEIPT";
    public string? Text { get; set; }
    public string? EscPos { get; set; }
    public int Width { get; set; } = 42;
    public int Copies { get; set; } = 1;
    public bool Drawer { get; set; }
}
/// <summary>
/// Explicit names fix the ack body as jobId, ok and error; JsonOpts omits error when it is null.
/// </summary>
internal sealed record AckReq([property: JsonPropertyName("jobId")] long JobId, [property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("error")] string? Error);
