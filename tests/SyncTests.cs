/*
 * Runs the sync path end to end. Each test saves a source through Configure, starts a PosSyncer
 * against the fixture's test server, and waits through Next for the first status after a poll. It
 * then checks what the server recorded. The sources covered are sqlite, mssql, a csv folder and a
 * printer bridge, along with offline, revoked-key and skip-history cases. The last two tests call
 * PosApi directly.
 */
using System.Net;
using System.Net.Http;

namespace PelviTor.Desktop.Tests;

public class SyncTests : Fixture
{
    /// <summary>Saved and loaded as the program does it: the token goes through DPAPI.</summary>
    PosConfig Configure(PosSource source, string? token = null)
    {
        new PosConfig { ServerUrl = ServerUrl, Token = token ?? Token, Branch = "شعبه مرکزی", Source = source }.Save(AppPaths.PosConfigFile);
        // Reloading from disk is what takes the token back through DPAPI, and Validate checks the
        // reloaded copy that the syncer will use.
        var config = PosConfig.Load()!;
        config.Validate();
        return config;
    }

    static PosStatus Next(PosSyncer syncer, Action poll)
    {
        var got = new TaskCompletionSource<PosStatus>();
        Action<PosStatus> handler = s => got.TrySetResult(s);
        syncer.StatusChanged += handler;
        poll();
        // Fails with "no poll" if no status arrives within 60 seconds.
        Assert.True(got.Task.Wait(TimeSpan.FromSeconds(60)), "no poll");
        syncer.StatusChanged -= handler;
        return got.Task.Result;
    }

    /// <summary>
    /// The SourceTests database holds three sale lines, one of them voided, as the asserts below
    /// expect.
    /// </summary>
    PosSource Sqlite() => new() { Type = "sqlite", File = SourceTests.PosDatabase(Path.Combine(Dir, "pos.db")), Query = SourceTests.SqliteQuery };

    [Fact]
    public void Sqlite_sales_are_sent_once()
    {
        StartServer();
        using var syncer = new PosSyncer(Configure(Sqlite()));

        var status = Next(syncer, syncer.Start);
        Assert.Equal((PosState.Ok, 3), (status.State, status.SentToday));
        Assert.NotNull(status.LastSent);
        Assert.Equal(3, Recorded("sale").Count);
        Assert.Single(Recorded("sale"), l => l.Contains("\"outcome\":\"voided\""));
        // Progress is kept in a state file named by SourceKey beside pos.json. Because of this,
        // the second poll finds nothing new.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(AppPaths.PosConfigFile)!, "state-" + syncer.Config.SourceKey() + ".json")));

        // SentToday stays 3 and the server still holds 3 sales, so nothing was sent twice.
        Assert.Equal(3, Next(syncer, syncer.SyncNow).SentToday);
        Assert.Equal(3, Recorded("sale").Count);
    }

    [Fact]
    public void Sql_server_sales_are_sent()
    {
        StartServer();
        Environment.SetEnvironmentVariable("PELVITOR_SQLSERVER_ROOT", Dir);
        // The database file goes under Dir at pos-pc/Hesabdari.db, matching the Data Source and
        // Initial Catalog names in the connection string.
        Directory.CreateDirectory(Path.Combine(Dir, "pos-pc"));
        SourceTests.MssqlDatabase(Path.Combine(Dir, "pos-pc", "Hesabdari.db"));
        using var syncer = new PosSyncer(Configure(new PosSource { Type = "mssql", ConnectionString = "Data Source=pos-pc;Initial Catalog=Hesabdari;Integrated Security=True", Query = SourceTests.MssqlQuery }));

        Assert.Equal(3, Next(syncer, syncer.Start).SentToday);
        Assert.Contains(Recorded("sale"), l => l.Contains("\"name\":\"کیک شکلاتی\"") && l.Contains("\"outcome\":\"applied\""));
    }

    [Fact]
    public void Each_csv_export_is_sent_once()
    {
        StartServer();
        var folder = Path.Combine(Dir, "exports");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "1.csv"), "id,name,qty\n1,لاته,2\n2,چای,1\n");
        using var syncer = new PosSyncer(Configure(new PosSource { Type = "csv-folder", Folder = folder }));

        // 1.csv has two rows. After 2.csv adds one more, the total reaches 3 and the server holds
        // 3, so 1.csv was not sent again.
        Assert.Equal(2, Next(syncer, syncer.Start).SentToday);
        File.WriteAllText(Path.Combine(folder, "2.csv"), "id,name,qty\n3,اسپرسو,1\n");
        Assert.Equal(3, Next(syncer, syncer.SyncNow).SentToday);
        Assert.Equal(3, Recorded("sale").Count);
    }

    [Fact]
    public async Task Printer_source_fetches_the_menu_and_sends_the_queued_receipts()
    {
        StartServer();
        var config = Configure(new PosSource { Type = "printer", Printer = "BIXOLON SRP-E300" });
        using var syncer = new PosSyncer(config);
        Next(syncer, syncer.Start);
        // Start fetched the server's menu and wrote it to the menu file under ReceiptsDir.
        Assert.Contains("کیک شکلاتی", File.ReadAllText(PrinterBridge.MenuFile(syncer.ReceiptsDir)));

        // The bridge gets a no-op callback, so the receipt only reaches the server through the
        // next SyncNow.
        using var bridge = new PrinterBridge(config.Source, syncer.ReceiptsDir, _ => Task.CompletedTask);
        await bridge.Process(ReceiptRenderer.ToEscPosText(["شماره فیش: 5", "کیک شکلاتی   2   190,000", "جمع کل: 190,000"]));
        Assert.Equal(1, Next(syncer, syncer.SyncNow).SentToday);

        Assert.Contains(Recorded("sale"), l => l.Contains("\"name\":\"کیک شکلاتی\",\"qty\":2") && l.Contains("\"outcome\":\"applied\""));
        // Once sent, the receipt file leaves QueueDir and one file is left in SentDir.
        Assert.Empty(Directory.GetFiles(bridge.QueueDir));
        Assert.Single(Directory.GetFiles(bridge.SentDir));
    }

    [Fact]
    public void Sales_wait_while_offline_and_go_when_the_server_is_back()
    {
        StartServer();
        // The port is kept so the restarted server answers at the same URL the saved config holds.
        var port = new Uri(ServerUrl).Port;
        StopServer();
        using var syncer = new PosSyncer(Configure(Sqlite()));

        Assert.Equal(PosState.Offline, Next(syncer, syncer.Start).State);
        StartServer(port);
        var status = Next(syncer, syncer.SyncNow);
        Assert.Equal((PosState.Ok, 3), (status.State, status.SentToday));

        // With no new sale the poll still asks the server.
        StopServer();
        Assert.Equal(PosState.Offline, Next(syncer, syncer.SyncNow).State);
    }

    [Fact]
    public void Revoked_key_is_an_error_that_says_so()
    {
        StartServer();
        // The test server treats this token as revoked. The status message must contain "لغو", and
        // no sale may reach the server.
        using var syncer = new PosSyncer(Configure(Sqlite(), token: "pos_revoked"));

        var status = Next(syncer, syncer.Start);
        Assert.Equal(PosState.Error, status.State);
        Assert.Contains("لغو", status.Message);
        Assert.Empty(Recorded("sale"));
    }

    [Fact]
    public void From_now_on_only_skips_the_sales_already_in_the_source()
    {
        StartServer();
        var config = Configure(Sqlite());
        // A throwaway syncer marks every row already in the source as seen. Only the row inserted
        // afterwards, externalId 4, is sent.
        using (var setup = new PosSyncer(config)) setup.SkipHistory();
        SourceTests.Database(config.Source.File!, "INSERT INTO receipt_lines VALUES (4, 'R3', 'L', 'لاته', 1, '2024-08-03 09:00', 0)");
        using var syncer = new PosSyncer(config);

        Assert.Equal(1, Next(syncer, syncer.Start).SentToday);
        Assert.Contains("\"externalId\":\"4\"", Recorded("sale").Single());
    }

    [Fact]
    public async Task Key_check_names_the_binding_a_revoked_key_and_an_unreachable_server()
    {
        StartServer();
        using (var api = new PosApi(ServerUrl, Token))
            Assert.Equal(new PingResult("صندوق اصلی", "کافه نمونه", "شعبه مرکزی"), await api.PingAsync());
        using (var api = new PosApi(ServerUrl, "pos_unknown"))
            Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<PosServerException>(() => api.PingAsync())).Status);
        StopServer();
        using (var api = new PosApi(ServerUrl, Token))
            await Assert.ThrowsAsync<HttpRequestException>(() => api.PingAsync());
    }

    [Fact]
    public async Task Log_and_raw_receipt_reach_the_server()
    {
        StartServer();
        using var api = new PosApi(ServerUrl, Token);
        await api.PostLogAsync("decode: bytes=12");
        // The receipt goes as base64 of three bytes. The server records the decoded length,
        // "bytes":3.
        await api.PostRawReceiptAsync("20241201-1.bin", Convert.ToBase64String(new byte[] { 0x1B, 0x40, 0x0A }));

        Assert.Contains("decode: bytes=12", Recorded("log").Single());
        Assert.Contains("\"bytes\":3", Recorded("rawreceipt").Single());
    }
}
