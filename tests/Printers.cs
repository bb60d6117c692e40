using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MiviLin.Tests;

/// <summary>A printer folder of the spooler stand-in (stubs/winspool.c) for one test: a file a printer.</summary>
public sealed class Printers : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "winspool-" + Guid.NewGuid().ToString("N"));

    public Printers(string? defaultPrinter, params string[] names)
    {
        Directory.CreateDirectory(Dir);
        foreach (var name in names) File.WriteAllBytes(Path.Combine(Dir, name), new byte[0]);
        Environment.SetEnvironmentVariable("WINSPOOL_DIR", Dir);
        Environment.SetEnvironmentVariable("WINSPOOL_DEFAULT", defaultPrinter);
    }

    public byte[] Printed(string name) => File.ReadAllBytes(Path.Combine(Dir, name));

    /// <summary>What BridgeService prints for a text: the text, three line feeds and the cut.</summary>
    public static byte[] Receipt(string text, bool cutFull = true) =>
        Encoding.UTF8.GetBytes(text).Concat(new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, cutFull ? (byte)0 : (byte)1 }).ToArray();

    public static readonly byte[] DrawerKick = { 0x10, 0x14, 0x01, 0x00, 0x19, 0x19 };

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
