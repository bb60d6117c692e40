using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace MiviLin.Tests;

/// <summary>
/// The program's one UI thread. Mono's WinForms posts all UI work back to the first thread that
/// made a window, so the tests make and drive every window on this one.
/// </summary>
public static class UiThread
{
    static readonly BlockingCollection<Action> Work = new();

    static UiThread() => new Thread(() =>
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        foreach (var work in Work.GetConsumingEnumerable()) work();
    }) { IsBackground = true }.Start();

    public static void Run(Action action)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { action(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
        done.Wait();
        error?.Throw();
    }

    /// <summary>GET /ping on a LAN listener that this thread started; its message loop is pumped meanwhile.</summary>
    public static string Ping(int port)
    {
        using var http = new HttpClient();
        var ping = http.GetStringAsync($"http://127.0.0.1:{port}/ping");
        while (!ping.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        return ping.Result;
    }
}
