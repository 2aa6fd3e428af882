using System.Net;
using System.Net.Http;
using System.Text.Json;
using PelviTor.Desktop.Receipt;

namespace PelviTor.Desktop.Pos;

public enum PosState { Ok, Offline, Waiting, Error }

/// <param name="Message">One plain sentence for the cashier.</param>
/// <param name="LastSent">When PelviTor last accepted sales.</param>
/// <param name="SentToday">Items sent today.</param>
public sealed record PosStatus(PosState State, string Message, DateTime? LastSent, int SentToday);

/// <summary>
/// Polls the sales source every <see cref="PosConfig.PollSeconds"/> and sends what is new to PelviTor.
/// The position in the source (last id, CSV files done) is kept in state-&lt;source key&gt;.json beside pos.json and
/// moves only once the server has accepted the batch, so a sale made while offline is sent when the server is back.
/// </summary>
public sealed class PosSyncer : IDisposable
{
    private const int ReadLimit = 5000;

    private readonly CancellationTokenSource cts = new();
    private readonly SemaphoreSlim wake = new(0);
    private DateTime? lastSent;
    private int sentToday;
    private DateTime today = DateTime.Today;

    public PosSyncer(PosConfig config)
    {
        Config = config;
        Status = new PosStatus(PosState.Waiting, "در حال شروع…", null, 0);
    }

    public PosConfig Config { get; }
    public PosStatus Status { get; private set; }

    /// <summary>Raised on the syncing thread after each poll.</summary>
    public event Action<PosStatus>? StatusChanged;

    private string Dir => Path.GetDirectoryName(Config.FilePath)!;
    private string StateFile => Path.Combine(Dir, "state-" + Config.SourceKey() + ".json");

    /// <summary>Where the receipt printer bridge keeps its queue, history and menu.json.</summary>
    public string ReceiptsDir => Path.Combine(Dir, "receipts");

    private sealed class SyncState
    {
        public long After { get; set; }
        public List<string> Files { get; set; } = [];
    }

    public void Start() => _ = Task.Run(LoopAsync);

    /// <summary>Poll now instead of waiting for the next round.</summary>
    public void SyncNow()
    {
        if (wake.CurrentCount == 0) wake.Release();
    }

    private async Task LoopAsync()
    {
        while (!cts.IsCancellationRequested)
        {
            await PollAsync();
            try { await wake.WaitAsync(TimeSpan.FromSeconds(Config.PollSeconds), cts.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task PollAsync()
    {
        try
        {
            using var api = new PosApi(Config.ServerUrl, Config.Token ?? "");
            var result = new SendResult();
            var sent = Config.Source.Type switch
            {
                "printer" => await SendReceiptsAsync(api, result),
                "csv-folder" => await SendCsvAsync(api, result),
                _ => await SendSqlAsync(api, result),
            };
            if (today != DateTime.Today) (today, sentToday) = (DateTime.Today, 0);
            if (sent > 0)
            {
                lastSent = DateTime.Now;
                sentToday += sent;
                PosLog.Write($"sent {sent} · {result}");
            }
            if (sent == 0) await api.PingAsync(cts.Token);   // nothing sent: still ask the server before saying it is reachable
            Set(PosState.Ok, sent > 0 ? Ui.Fa(sent) + " قلم فرستاده شد" : "وصل است، فروش تازه‌ای نیست");
        }
        catch (PosServerException e) when (e.Status == HttpStatusCode.Unauthorized)
        {
            Set(PosState.Error, "کلید اتصال لغو شده یا معتبر نیست. از «تنظیمات صندوق» کلید تازه بگذار.", e.Message);
        }
        catch (PosServerException e)
        {
            Set(PosState.Error, "سرور فروش را نپذیرفت: " + e.Message, e.Message);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Set(PosState.Offline, "اتصال به سرور برقرار نیست؛ فروش‌ها نگه داشته می‌شوند.", e.Message);
        }
        catch (Exception e)
        {
            Set(PosState.Error, "خواندن فروش‌های صندوق ناموفق بود: " + e.Message, e.GetType().Name + ": " + e.Message);
        }
    }

    private void Set(PosState state, string message, string? log = null)
    {
        if (log != null && state != Status.State) PosLog.Write($"pos {state}: {log}");
        Status = new PosStatus(state, message, lastSent, sentToday);
        StatusChanged?.Invoke(Status);
    }

    private async Task<int> SendSqlAsync(PosApi api, SendResult result)
    {
        var state = LoadState();
        var sent = 0;
        while (true)
        {
            var rows = PosSources.ReadSql(Config.Source, state.After, ReadLimit);
            if (rows.Count == 0) return sent;
            var lines = rows.Select(SaleLine.FromRow).OfType<SaleLine>().ToList();
            if (lines.Count > 0) result.Add(await api.SendAsync(Config.SourceKey(), lines, cts.Token));
            sent += lines.Count;
            state.After = Past(state.After, rows);
            SaveState(state);
            if (rows.Count < ReadLimit) return sent;
        }
    }

    private async Task<int> SendCsvAsync(PosApi api, SendResult result)
    {
        var state = LoadState();
        var sent = 0;
        foreach (var file in PosSources.CsvFiles(Config.Source).Where(f => !state.Files.Contains(Path.GetFileName(f))))
        {
            var lines = PosSources.CsvLines(Config.Source, file);
            if (lines.Count > 0) result.Add(await api.SendAsync(Config.SourceKey(), lines, cts.Token));
            sent += lines.Count;
            state.Files.Add(Path.GetFileName(file));
            SaveState(state);
        }
        return sent;
    }

    /// <summary>The printer bridge's queued receipts, after refreshing the menu it parses them against.</summary>
    private async Task<int> SendReceiptsAsync(PosApi api, SendResult result)
    {
        var menuFile = PrinterBridge.MenuFile(ReceiptsDir);
        if (!File.Exists(menuFile) || File.GetLastWriteTime(menuFile) < DateTime.Now.AddMinutes(-5))
        {
            var menu = await api.MenuAsync(cts.Token);
            Directory.CreateDirectory(ReceiptsDir);
            File.WriteAllText(menuFile, JsonSerializer.Serialize(menu, PosConfig.Json));
        }
        var queue = Path.Combine(ReceiptsDir, "queue");
        var sentDir = Path.Combine(ReceiptsDir, "sent");
        if (!Directory.Exists(queue)) return 0;
        Directory.CreateDirectory(sentDir);
        var sent = 0;
        foreach (var file in Directory.GetFiles(queue, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var lines = JsonSerializer.Deserialize<List<SaleLine>>(File.ReadAllText(file), PosConfig.Json) ?? [];
            if (lines.Count > 0) result.Add(await api.SendAsync(Config.SourceKey(), lines, cts.Token));
            sent += lines.Count;
            File.Move(file, Path.Combine(sentDir, Path.GetFileName(file)), overwrite: true);
        }
        return sent;
    }

    /// <summary>"From now on only": the position moves past every sale already in the source, none is sent.</summary>
    public void SkipHistory()
    {
        var state = LoadState();
        if (Config.Source.Type == "csv-folder")
            state.Files = PosSources.CsvFiles(Config.Source).Select(f => Path.GetFileName(f)!).ToList();
        else if (Config.Source.Type != "printer")
            for (var rows = PosSources.ReadSql(Config.Source, state.After, ReadLimit); rows.Count > 0;
                 rows = PosSources.ReadSql(Config.Source, state.After, ReadLimit))
                state.After = Past(state.After, rows);
        SaveState(state);
        PosLog.Write($"history skipped · after {state.After}, {state.Files.Count} files");
    }

    /// <summary>The position once these rows are done: the highest id read.</summary>
    private static long Past(long after, List<Dictionary<string, object?>> rows) => Math.Max(after, rows.Max(r => Convert.ToInt64(r["id"])));

    private SyncState LoadState() =>
        File.Exists(StateFile) ? JsonSerializer.Deserialize<SyncState>(File.ReadAllText(StateFile), PosConfig.Json) ?? new() : new();

    private void SaveState(SyncState state)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state, PosConfig.Json));
    }

    public void Dispose() => cts.Cancel();
}
