using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PelviTor.Desktop.Pos;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// Listens as a printer for the POS: raw ESC/POS arrives on a port the system maps to our virtual printer
/// (so the POS "prints" a receipt), it is forwarded unchanged to the copy of the real printer — what prints is
/// exactly what this already prints today — and decoded in the background into a sale.
///
/// Reading never prints. A receipt that could not be printed is kept and can be sent again later.
/// </summary>
public sealed class PrinterBridge : IDisposable
{
    public const int DefaultPort = 9100;

    private readonly string realPrinter;
    private readonly int port;
    private readonly bool requireTotal;
    private readonly string dir;
    private readonly Func<byte[], Task>? forwardOverride;

    private TcpListener? listener;
    private CancellationTokenSource? cts;
    private readonly object historyLock = new();   // jobs are handled in parallel

    /// <summary>Raised after each job has been handled, on the thread that handled it.</summary>
    public event Action<ReceiptEvent>? ReceiptHandled;

    /// <summary>Raised when the receipt could not be sent to the real printer.</summary>
    public event Action<string>? PrintFailed;

    public PrinterBridge(PosSource source, string storeDir, Func<byte[], Task>? forward = null)
    {
        realPrinter  = source.ForwardTo ?? source.Printer ?? "";
        port         = source.Port is > 0 and < 65536 ? source.Port.Value : DefaultPort;
        requireTotal = source.RequireTotal ?? true;
        dir          = storeDir;
        forwardOverride = forward;

        foreach (var d in new[] { QueueDir, SentDir, RawDir, UnprintedDir })
            Directory.CreateDirectory(d);
    }

    public string QueueDir     => Path.Combine(dir, "queue");
    public string SentDir      => Path.Combine(dir, "sent");
    public string RawDir       => Path.Combine(dir, "raw");
    public string UnprintedDir => Path.Combine(dir, "unprinted");
    public string HistoryFile  => Path.Combine(dir, "history.jsonl");

    public static string MenuFile(string storeDir) => Path.Combine(storeDir, "menu.json");

    public void Start()
    {
        cts = new CancellationTokenSource();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(() => AcceptLoop(cts.Token));
        PosLog.Write($"receipt printer bridge listening on 127.0.0.1:{port} → «{realPrinter}»");
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener!.AcceptTcpClientAsync(); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            _ = Task.Run(() => HandleJob(client, ct));
        }
    }

    /// <summary>
    /// Windows' TCP/IP port sends each job over its own connection and ends it with a half-close — so the job
    /// is everything read up to the first FIN. The idle guard only protects against a port that stalls
    /// without ever closing: receipts are a few kilobytes and arrive in a single write.
    /// </summary>
    private async Task HandleJob(TcpClient client, CancellationToken ct)
    {
        byte[] data;
        using (client)
        {
            client.ReceiveTimeout = 30_000;
            using var ms = new MemoryStream();
            var stream = client.GetStream();
            var buf = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    idle.CancelAfter(TimeSpan.FromSeconds(30));
                    var n = await stream.ReadAsync(buf, idle.Token);
                    if (n == 0) break;              // sender finished
                    ms.Write(buf, 0, n);
                    if (ms.Length > 20 * 1024 * 1024) break;
                }
            }
            catch (OperationCanceledException) { /* idle timeout or shutdown */ }
            catch (IOException) { /* sender disconnected */ }
            data = ms.ToArray();
        }

        if (data.Length == 0) return;
        await Process(data);
    }

    /// <summary>
    /// One raw ESC/POS job: forward it for real printing, decode into a sale, file
    /// everything for later matching.
    /// </summary>
    public async Task<ReceiptEvent> Process(byte[] data)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var printed = await Forward(data, stamp);

        try { File.WriteAllBytes(Path.Combine(RawDir, stamp + ".bin"), data); Prune(RawDir, keep: 300); }
        catch (IOException) { }

        ReceiptEvent ev;
        try
        {
            var menu = LoadMenu(dir);
            var parsed = Read(data, menu, source: "printer:" + stamp);

            if (parsed.Items.Count == 0)
            {
                ev = new ReceiptEvent(DateTime.Now, parsed, "قلمی در این رسید پیدا نشد", printed);
            }
            else if (requireTotal && !parsed.HasTotal && !parsed.IsCancel)
            {
                // Kitchen tickets and bar chits share the printer with the till and carry no Total.
                // Counting one would double-sell, so a copy that is not the sale receipt is not
                // recorded — it is printed and dropped, and the app is told why.
                ev = new ReceiptEvent(DateTime.Now, parsed, "بدون جمع (احتمالاً فیش آشپزخانه/بار) — حساب نشد", printed);
            }
            else
            {
                var lines = parsed.ToSaleLines();
                var file = Path.Combine(QueueDir, stamp + "-" + parsed.Key + ".json");
                File.WriteAllText(file, JsonSerializer.Serialize(lines, PosConfig.Json));
                ev = new ReceiptEvent(DateTime.Now, parsed,
                    parsed.IsCancel ? $"ابطال: {parsed.Items.Count} قلم برگشت داده می‌شود"
                                    : $"{parsed.Items.Count} قلم خوانده شد", printed);
            }
        }
        catch (Exception e)
        {
            PosLog.Write("receipt read failed: " + e.GetType().Name + ": " + e.Message);
            ev = new ReceiptEvent(DateTime.Now, null, "خواندن رسید ناموفق: " + e.Message, printed);
        }

        AppendHistory(ev);
        ReceiptHandled?.Invoke(ev);
        return ev;
    }

    /// <summary>Decode raw printer data into a parsed receipt: the printed text plus the text read from any
    /// printed images, parsed against the menu — one call, testable without a printer.</summary>
    public static ParsedReceipt Read(byte[] data, IReadOnlyList<MenuName> menu, string source)
    {
        var p = EscPos.Decode(data);
        var lines = ReceiptParser.DecodeText(p);
        var printedText = lines.Count;
        foreach (var img in p.Images)
            lines.AddRange(ReceiptOcr.Read(img));

        var parsed = ReceiptParser.Parse(lines, menu, source);

        // Trace every job in the log — even one that yields nothing.
        var dims = string.Join(",", p.Images.Select(i => $"{i.Width}x{i.Height}"));
        var items = string.Join(" ; ", parsed.Items.Select(it =>
            $"{it.Name}×{it.Qty}{(it.OnMenu ? "✓" : "?")}"));
        var sample = lines.Count > 0 ? string.Join(" | ", lines.Take(4)) : "";
        static string Cut(string s, int n) => s.Length <= n ? s : s[..n];
        PosLog.Write($"decode: bytes={data.Length} text={printedText} img={p.Images.Count}[{dims}] " +
                     $"read={lines.Count} menu={menu.Count} key={parsed.Key} items=[{Cut(items, 160)}] " +
                     $"sample=\"{Cut(sample, 180)}\"");
        return parsed;
    }

    private async Task<bool> Forward(byte[] data, string stamp)
    {
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                if (forwardOverride is not null) await forwardOverride(data);
                else RawPrinter.Send(realPrinter, data, "رسید");
                return true;
            }
            catch (Exception e)
            {
                PosLog.Write($"forward to «{realPrinter}» failed (try {attempt}): {e.Message}");
                await Task.Delay(1000 * attempt);
            }
        }

        // The receipt is still decoded; what is lost is paper: keep the data, raise it.
        try { File.WriteAllBytes(Path.Combine(UnprintedDir, stamp + ".bin"), data); } catch (IOException) { }
        PrintFailed?.Invoke("رسید روی «" + realPrinter + "» چاپ نشد. چاپگر را روشن/وصل کن و از آیکون کنار ساعت «چاپ دوباره رسیدها» را بزن.");
        return false;
    }

    /// <summary>Re-send every receipt that could not be printed earlier (prints oldest first).</summary>
    public int ReprintFailed()
    {
        var printed = 0;
        foreach (var f in Directory.GetFiles(UnprintedDir, "*.bin").OrderBy(f => f))
        {
            try
            {
                RawPrinter.Send(realPrinter, File.ReadAllBytes(f), "رسید (چاپ دوباره)");
                File.Delete(f);
                printed++;
            }
            catch (Exception e)
            {
                PosLog.Write("reprint failed: " + e.Message);
                break; // printer still unavailable — keep the rest in line
            }
        }
        return printed;
    }

    public int UnprintedCount =>
        Directory.Exists(UnprintedDir) ? Directory.GetFiles(UnprintedDir, "*.bin").Length : 0;

    public static List<MenuName> LoadMenu(string storeDir)
    {
        try { return MenuName.FromJson(File.ReadAllText(MenuFile(storeDir))); }
        catch (Exception) { return new(); }
    }

    private void AppendHistory(ReceiptEvent ev)
    {
        lock (historyLock)
        try
        {
            var entry = new
            {
                at = ev.At, status = ev.Status, printed = ev.Printed,
                number = ev.Receipt?.Number, cancel = ev.Receipt?.IsCancel,
                items = ev.Receipt?.Items.Select(i => new { i.Name, qty = i.Qty, onMenu = i.OnMenu }),
                lines = ev.Receipt?.Lines,
            };
            var json = JsonSerializer.Serialize(entry, PosConfig.Json).Replace("\n", " ").Replace("\r", "");
            File.AppendAllText(HistoryFile, json + Environment.NewLine);

            // Keep the file readable by a human: once it is long, keep the most recent 300 lines.
            var all = File.ReadAllLines(HistoryFile);
            if (all.Length > 500) File.WriteAllLines(HistoryFile, all.Skip(all.Length - 300));
        }
        catch (IOException) { }
    }

    private static void Prune(string folder, int keep)
    {
        foreach (var f in Directory.GetFiles(folder)
                     .OrderByDescending(f => f).Skip(keep))
        {
            try { File.Delete(f); } catch (IOException) { }
        }
    }

    public void Dispose() { cts?.Cancel(); try { listener?.Stop(); } catch (SocketException) { } cts?.Dispose(); }
}
