using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelviTor.Desktop.Tests;

/// <summary>Each test gets its own app data folder (AppPaths.Root) and, where it asks, the server stand-in on a free port.</summary>
public abstract class Fixture : IDisposable
{
    public const string Token = "pos_kafe_markazi_1";
    /// <summary>
    /// A fresh folder per test instance, so files from one test never show up in another.
    /// </summary>
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "pelvitor-tests", Guid.NewGuid().ToString("N"));
    protected string Record => Path.Combine(Dir, "record.jsonl");
    protected string ServerUrl { get; private set; } = "";
    private Process? server;

    protected Fixture()
    {
        // Forms made by a test must not take over the thread's await continuations.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Directory.CreateDirectory(Dir);
        // Points the per-user data folder at Dir, so everything the app saves lands inside this
        // test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
    }

    protected void StartServer(int port = 0)
    {
        if (port == 0)
        {
            // Binding port 0 lets the OS pick a free loopback port; the probe is stopped so the
            // server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        // Its own process, as it runs beside the app.
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "PelviTorServer.exe")}\" --port {port} --record \"{Record}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // ReadLine blocks until the server prints its first line, so no request goes out before it
        // listens.
        Assert.StartsWith("PelviTor stand-in listening", server.StandardOutput.ReadLine());
        ServerUrl = "http://127.0.0.1:" + port;
    }

    protected void StopServer()
    {
        if (server is null) return;
        server.Kill();
        server.WaitForExit();
        server.Dispose();
        server = null;
    }

    /// <summary>
    /// The record holds one JSON object per line, matched on the exact text "kind":"x" with no
    /// spaces. No file yet means nothing was recorded.
    /// </summary>
    protected List<string> Recorded(string kind) =>
        File.Exists(Record) ? File.ReadAllLines(Record).Where(l => l.Contains($"\"kind\":\"{kind}\"")).ToList() : [];

    public void Dispose()
    {
        StopServer();
        // A file still held open must not fail an otherwise passing test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
