using System.Text.Json;

namespace PelviTor.Desktop;

/// <summary>The receipts the printer bridge read (history.jsonl), newest first.</summary>
public sealed class ReceiptsForm : Form
{
    public ReceiptsForm(string historyFile)
    {
        Text = "رسیدهای خوانده‌شده";
        Icon = AppIcon.Load();
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = Ui.Font(10f);
        BackColor = Ui.Canvas;
        Size = new Size(900, 600);
        StartPosition = FormStartPosition.CenterParent;

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
            AccessibleName = "رسیدها",
        };
        grid.Columns.Add("at", "زمان");
        grid.Columns.Add("status", "وضعیت");
        grid.Columns.Add("printed", "چاپ شد");
        grid.Columns.Add("number", "شماره");
        grid.Columns.Add("items", "اقلام");
        grid.Columns["items"]!.FillWeight = 250;

        // A missing file gives no rows, so the empty-state label shows.
        var lines = File.Exists(historyFile) ? File.ReadAllLines(historyFile) : [];
        // Lines are appended oldest first; reversing them puts the newest at the top.
        foreach (var line in lines.Reverse().Where(l => l.Trim().Length > 0))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                // Missing or non-string values show as "". Only at, printed and each item's name
                // and qty are required.
                string Str(string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                // An item without name or qty throws KeyNotFoundException, and the whole line is
                // dropped.
                var items = e.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array
                    ? string.Join("، ", list.EnumerateArray().Select(i => i.GetProperty("name").GetString() + " × " + Ui.Fa(i.GetProperty("qty").GetDecimal())))
                    : "";
                // A non-date at, or a non-boolean printed, throws one of the exceptions caught
                // below.
                grid.Rows.Add(e.GetProperty("at").GetDateTime().ToString("yyyy-MM-dd HH:mm"), Str("status"),
                    e.GetProperty("printed").GetBoolean() ? "✓" : "چاپ نشد", Str("number"), items);
            }
            // A line cut short (a crash mid-write) or missing a field is passed over.
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
        }

        // Visibility is set once from the rows loaded here; it does not follow later changes.
        var empty = new Label
        {
            Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Muted,
            Text = "هنوز رسیدی خوانده نشده است.", Visible = grid.Rows.Count == 0,
        };
        // The Fill grid is added before the Top label, so the label keeps its strip at the top and
        // the grid fills the rest.
        Controls.Add(grid);
        Controls.Add(empty);
    }
}
