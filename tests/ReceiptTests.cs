namespace PelviTor.Desktop.Tests;

public class ReceiptTests : Fixture
{
    /// <summary>
    /// Prices are in rial. Besides matching names, they let a line that has only an amount be
    /// turned into a quantity.
    /// </summary>
    static readonly List<MenuName> Menu = [new("لاته", 120000), new("اسپرسو", 70000), new("کیک شکلاتی", 95000)];

    [Fact]
    public void Printed_image_receipt_is_read_through_ocr_into_items_and_quantities()
    {
        var lines = new List<string> { "کافه نمونه", "شماره فیش: 1024", "لاته   2   240,000", "اسپرسو   3   210,000", "جمع کل: 450,000" };
        // The lines are drawn as an image and sent as raster data, so the only way back to text is
        // OCR.
        var data = ReceiptRenderer.ToEscPos(ReceiptRenderer.Draw(lines));

        var parsed = PrinterBridge.Read(data, Menu, "test");

        Assert.Equal([("لاته", 2m), ("اسپرسو", 3m)], parsed.Items.Select(i => (i.Name, i.Qty)));
        Assert.True(parsed.HasTotal);
    }

    [Fact]
    public void Sample_receipt_reads_back_as_one_of_each_menu_name()
    {
        var sample = ReceiptRenderer.SampleReceipt(["لاته", "اسپرسو", "کیک شکلاتی"]);

        var parsed = PrinterBridge.Read(ReceiptRenderer.ToEscPosText(sample), Menu, "test");

        Assert.Equal([("لاته", 1m), ("اسپرسو", 1m)], parsed.Items.Select(i => (i.Name, i.Qty)));
        Assert.True(parsed.HasTotal);
        // The code page chosen when printing decides the ESC/POS character table in the bytes:
        // 1256 gives 50, 864 gives 37, 720 gives 32.
        Assert.Equal([50, 37, 32], new[] { 1256, 864, 720 }.Select(cp => EscPos.Decode(ReceiptRenderer.ToEscPosText(sample, cp)).CodeTable));
    }

    [Fact]
    public void Receipt_in_rial_with_prices_only_reads_against_a_menu_in_rial()
    {
        // There is no quantity column, so the quantity is amount over menu price: 240,000 /
        // 120,000 = 2 and 70,000 / 70,000 = 1.
        var parsed = PrinterBridge.Read(ReceiptRenderer.ToEscPosText(["لاته   240,000", "اسپرسو   70,000", "جمع کل: 310,000 ریال"]), Menu, "test");

        Assert.Equal([("لاته", 2m), ("اسپرسو", 1m)], parsed.Items.Select(i => (i.Name, i.Qty)));
    }

    [Fact]
    public void Text_receipt_printed_in_utf8_is_read_as_utf8()
    {
        // 65001 is UTF-8; the Persian text must not be read through a single-byte table.
        var data = ReceiptRenderer.ToEscPosText(["لاته   2   240,000", "کیک شکلاتی   1   95,000", "جمع کل: 335,000"], 65001);

        var parsed = PrinterBridge.Read(data, Menu, "test");

        Assert.Equal([("لاته", 2m), ("کیک شکلاتی", 1m)], parsed.Items.Select(i => (i.Name, i.Qty)));
    }

    /// <summary>
    /// The print delegate either completes or throws, which is how a working or an offline printer
    /// looks to the bridge.
    /// </summary>
    PrinterBridge Bridge(bool requireTotal = true, bool printerWorks = true) =>
        new(new PosSource { Type = "printer", Printer = "BIXOLON SRP-E300", RequireTotal = requireTotal }, Path.Combine(Dir, "receipts"),
            _ => printerWorks ? Task.CompletedTask : throw new IOException("printer offline"));

    void WriteMenu() => File.WriteAllText(PrinterBridge.MenuFile(Path.Combine(Dir, "receipts")),
        System.Text.Json.JsonSerializer.Serialize(Menu, PosConfig.Json));

    [Fact]
    public async Task Text_receipt_that_could_not_be_printed_is_queued_kept_for_reprint_and_written_to_history()
    {
        using var bridge = Bridge(printerWorks: false);
        WriteMenu();
        string? failed = null;
        bridge.PrintFailed += m => failed = m;

        var ev = await bridge.Process(ReceiptRenderer.ToEscPosText(["شماره فیش: 77", "لاته   2   240,000", "جمع کل: 240,000"]));

        Assert.False(ev.Printed);
        Assert.NotNull(failed);
        Assert.Equal(1, bridge.UnprintedCount);
        var queued = System.Text.Json.JsonSerializer.Deserialize<List<SaleLine>>(File.ReadAllText(Directory.GetFiles(bridge.QueueDir).Single()), PosConfig.Json)!;
        Assert.Equal(("لاته", 2m, "77"), (queued.Single().Name, queued.Single().Qty, queued.Single().ReceiptId));
        Assert.Contains("\"number\": \"77\"", File.ReadAllText(bridge.HistoryFile));

        // No spooler here: reprinting fails and keeps the receipt in line.
        Assert.Equal(0, bridge.ReprintFailed());
        Assert.Equal(1, bridge.UnprintedCount);
    }

    [Fact]
    public async Task Kitchen_ticket_without_a_total_is_not_counted_unless_totals_are_not_required()
    {
        byte[] ticket = ReceiptRenderer.ToEscPosText(["سفارش آشپزخانه", "لاته 2"]);
        using (var bridge = Bridge())
        {
            WriteMenu();
            var ev = await bridge.Process(ticket);
            // The items are still read, but with no total line nothing goes to the queue.
            Assert.Single(ev.Receipt!.Items);
            Assert.Empty(Directory.GetFiles(bridge.QueueDir));
        }
        using (var bridge = Bridge(requireTotal: false))
        {
            // This bridge uses the same receipts folder as the first, so the menu written there is
            // still in place.
            await bridge.Process(ticket);
            Assert.Single(Directory.GetFiles(bridge.QueueDir));
        }
    }

    [Fact]
    public async Task Void_receipt_comes_back_as_negative_quantities()
    {
        using var bridge = Bridge();
        WriteMenu();

        // The heading marks a void, and its quantities are queued negated: 3 becomes -3.
        var ev = await bridge.Process(ReceiptRenderer.ToEscPosText(["ابطال فیش 78", "اسپرسو   3   210,000", "جمع کل: 210,000"]));

        Assert.True(ev.Receipt!.IsCancel);
        var queued = System.Text.Json.JsonSerializer.Deserialize<List<SaleLine>>(File.ReadAllText(Directory.GetFiles(bridge.QueueDir).Single()), PosConfig.Json)!;
        Assert.Equal(-3m, queued.Single().Qty);
    }

    [Fact]
    public async Task Receipts_window_lists_the_history_newest_first()
    {
        using var bridge = Bridge();
        WriteMenu();
        await bridge.Process(ReceiptRenderer.ToEscPosText(["شماره فیش: 1", "لاته   1   120,000", "جمع کل: 120,000"]));
        await bridge.Process(ReceiptRenderer.ToEscPosText(["شماره فیش: 2", "اسپرسو   2   140,000", "جمع کل: 140,000"]));

        // A line cut short by a crash mid-write.
        File.AppendAllText(bridge.HistoryFile, "{\"at\": \"2026-12-11T10:05:00\", \"sta\n");

        using var form = new ReceiptsForm(bridge.HistoryFile);
        var rows = form.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().ToList();

        // The cut-short line is skipped, and the two whole ones come newest first.
        Assert.Equal(["2", "1"], rows.Select(r => (string)r.Cells["number"].Value));
        // Quantities are shown in Persian digits: 2 is ۲.
        Assert.Equal("اسپرسو × ۲", rows[0].Cells["items"].Value);
    }
}
