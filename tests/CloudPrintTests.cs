/*
 * Drives BridgeService in Online mode against a Python cloud script, run as a child process on a
 * free port, that serves JSON job files from a temporary folder and prints one ack line per
 * acknowledgement. The constructor starts that process and waits until its port accepts
 * connections. Each test then drops job files and starts the service with a one-second poll. It
 * checks the acks, the bytes that reached the printer folder and which job files remain. Dispose
 * stops the service before killing the script and deleting both folders.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MiviLin.Tests;

/// <summary>The cloud poll of BridgeService in Mode Online against the cloud stand-in (stubs/cloud.py), printing to the spooler stand-in.</summary>
public sealed class CloudPrintTests : IDisposable
{
    readonly Printers _printers = new("Receipt", "Receipt");
    readonly string _jobs = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
    readonly int _port = Printers.FreePort();
    readonly Process _cloud;
    /// <summary>
    /// This is filled from the script's standard output by the process's output event, and NextAck
    /// blocks on it.
    /// </summary>
    readonly BlockingCollection<string> _acks = new();
    readonly ConcurrentQueue<string> _log = new();
    readonly BridgeService _svc = new();

    public CloudPrintTests()
    {
        Directory.CreateDirectory(_jobs);
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        _cloud = Process.Start(new ProcessStartInfo("python3", $"\"{stubs}/cloud.py\" {_port} key-1 \"{_jobs}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        _cloud.OutputDataReceived += (_, e) => { if (e.Data is not null) _acks.Add(e.Data); };
        _cloud.BeginOutputReadLine();
        // The loop retries the connection up to 50 times, 100 ms apart, which is about five
        // seconds. After that the exception filter stops matching, and the SocketException fails
        // the constructor.
        for (var tries = 0; ; tries++)
        {
            try { using var c = new TcpClient("127.0.0.1", _port); break; }
            catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
        }
        _svc.Log += _log.Enqueue;
    }

    void AddJob(string name, string json)
    {
        File.WriteAllText(Path.Combine(_jobs, name), json);
        // The pause gives each job file a later write time than the one before, so the order of
        // AddJob calls sets the order in which jobs are served.
        Thread.Sleep(20); // the oldest job file goes first
    }

    void Start(string key = "key-1", string printer = "Receipt") => _svc.Start(new BridgeConfig
    { Mode = "Online", ServerUrl = $"http://127.0.0.1:{_port}", StoreApiKey = key, AgentId = "till-1", PrinterName = printer, PollSeconds = 1 });

    string NextAck()
    {
        // It waits up to 15 seconds, which leaves room for several one-second polls.
        Assert.True(_acks.TryTake(out var line, 15000), "no ack from the cloud stand-in");
        return line;
    }

    [Fact]
    public void JobIsPrintedEachCopyThenTheDrawerAndAcked()
    {
        AddJob("7.json", "{\"id\":7,\"type\":\"RECEIPT\",\"text\":\"Cloud\",\"copies\":2,\"drawer\":true}");
        Start();

        Assert.Equal("ack 7 ok=true error=", NextAck());
        // Both copies are printed back to back, each with its own feed and cut, and the drawer
        // kick comes once after them.
        Assert.Equal(Printers.Receipt("Cloud").Concat(Printers.Receipt("Cloud")).Concat(Printers.DrawerKick), _printers.Printed("Receipt"));
        // Once job 7 is acked, its file no longer remains in the job folder.
        Assert.Empty(Directory.GetFiles(_jobs));
    }

    [Fact]
    public void WrongKeyIsLoggedAndPrintsNothing()
    {
        AddJob("1.json", "{\"id\":1,\"text\":\"x\"}");
        Start(key: "wrong");

        // A rejected key produces no ack, so the test polls the service log for the 401 line
        // instead.
        Assert.True(SpinWait.SpinUntil(() => _log.Any(l => l.Contains("CloudPoll AUTH FAILED (401)")), 15000));
        Assert.Empty(_printers.Printed("Receipt"));
    }

    [Fact]
    public void JobForAnotherAgentIsNotTakenAndAMissingPrinterIsAckedAsFailed()
    {
        AddJob("1.json", "{\"id\":1,\"text\":\"other\",\"agent\":\"till-2\"}");
        AddJob("2.json", "{\"id\":2,\"text\":\"mine\",\"agent\":\"till-1\"}");
        Start(printer: "Gone");

        // Job 1 belongs to till-2 and is skipped, so the first ack is for job 2. That job fails
        // because the printer Gone has no file in the printer folder, yet it is still acked with
        // ok=false.
        Assert.StartsWith("ack 2 ok=false error=OpenPrinter failed for 'Gone'", NextAck());
        // Only the other agent's job file is left in the folder.
        Assert.Equal(new[] { "1.json" }, Directory.GetFiles(_jobs).Select(Path.GetFileName));
    }

    public void Dispose()
    {
        _svc.Stop();
        _cloud.Kill();
        _cloud.WaitForExit();
        Directory.Delete(_jobs, true);
        _printers.Dispose();
    }
}
