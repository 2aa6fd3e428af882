/*
 * Runs a three-step Windows Forms wizard that checks a connection key against the server, lets the
 * user pick and test a sales source (an intercepted receipt printer, SQL Server, SQLite or a CSV
 * folder), and saves the result as a PosConfig. The Next button goes through NextAsync, which
 * gates each step. Step one needs a non-null ping, set only by a successful CheckKeyAsync or by a
 * loaded config. Step two needs sourceTested, set by TestSourceAsync or LoadExisting and cleared
 * whenever the source choice changes. Blocking work runs in Task.Run inside Busy, which locks the
 * form and turns exceptions into one sentence through Friendly. CurrentSource and BuildConfig read
 * the controls at call time, so every test and the final save see exactly what is on screen.
 */
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using PelviTor.Desktop.Pos;
using PelviTor.Desktop.Receipt;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace PelviTor.Desktop;

/// <summary>
/// The POS connection assistant in three steps: key → source → start, with plain wording for cashiers.
///
/// Sources: the receipt printer, a SQL Server database (server → database → tables with row counts),
/// a SQLite file, or a folder of CSV exports. The query stays visible and editable because POS databases differ.
///
/// Everything blocking runs off the UI thread, and every failure is shown as one readable sentence.
/// </summary>
public sealed class PosSetupForm : Form
{
    /// <summary>
    /// Each column is aliased to a name the reader expects (id, receipt_id, code, name, qty,
    /// sold_at, voided), and :after limits rows to ids above the last one read. ShowSourcePanels
    /// compares the query box against this exact text, so a saved query equal to it still counts as
    /// a default and gets swapped when the source type changes.
    /// </summary>
    private const string DefaultMssqlQuery = "SELECT d.ID AS id, d.FactorID AS receipt_id, d.KalaCode AS code, k.Name AS name, d.Count AS qty, f.Date AS sold_at, f.IsCanceled AS voided\r\nFROM FactorDetail d JOIN Factor f ON f.ID = d.FactorID JOIN Kala k ON k.Code = d.KalaCode\r\nWHERE d.ID > :after ORDER BY d.ID";
    /// <summary>
    /// Same column contract for SQLite, ordered by line id and capped at 5000 rows per read.
    /// </summary>
    private const string DefaultSqliteQuery = "SELECT l.line_id AS id, l.receipt_id, l.item_code AS code, l.item_name AS name, l.qty, l.created_at AS sold_at, l.voided\r\nFROM receipt_lines l WHERE l.line_id > :after ORDER BY l.line_id LIMIT 5000";

    /// <summary>Virtual printers that never print a customer receipt and are not offered as a source.</summary>
    private static readonly string[] NotReceiptPrinters =
        ["Microsoft Print to PDF", "Microsoft XPS Document Writer", "Fax", "OneNote", "Send To OneNote", "AnyDesk Printer"];

    /// <summary>
    /// Kept without trailing slashes; the constructor trims them before PosApi and the saved config
    /// use it.
    /// </summary>
    private readonly string serverUrl;
    /// <summary>
    /// Config being edited, or null on first setup; LoadExisting uses it to fill every control and
    /// to skip the key and source checks.
    /// </summary>
    private readonly PosConfig? existing;
    /// <summary>
    /// Index of the visible page, 0 to 2, always set through Go, which clamps it.
    /// </summary>
    private int step;
    /// <summary>
    /// Result of the last successful key check. Null means NextAsync must check the key again;
    /// editing the token box or passing a different new token resets it to null.
    /// </summary>
    private PingResult? ping;
    /// <summary>
    /// Gate for leaving the source step. Switching the source kind, changing the printer or
    /// installing the bridge clears it, so the next press of Next runs the test again.
    /// </summary>
    private bool sourceTested;

    // Chrome
    private readonly Label title = new() { Dock = DockStyle.Top, Height = 56, Padding = new Padding(20, 16, 20, 0) };
    private readonly Label stepLabel = new() { Dock = DockStyle.Top, Height = 26, Padding = new Padding(20, 0, 20, 0) };
    /// <summary>
    /// Hosts all three step panels; Go keeps exactly one of them visible.
    /// </summary>
    private readonly Panel body = new() { Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 8), AutoScroll = true };
    private readonly Button back = new() { Text = "قبلی", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
    private readonly Button next = new() { Text = "بعدی", AutoSize = true, Padding = new Padding(16, 4, 16, 4) };
    /// <summary>
    /// Also assigned as the form's CancelButton, so Esc closes the wizard with a Cancel result.
    /// </summary>
    private readonly Button cancel = new() { Text = "انصراف", AutoSize = true, Padding = new Padding(12, 4, 12, 4), DialogResult = DialogResult.Cancel };
    /// <summary>
    /// Ordered key, source, start; the array index equals the step number used by Go and NextAsync.
    /// </summary>
    private readonly Panel[] steps;

    // Step: key
    private readonly TextBox token = Ltr(640);
    private readonly Label checkResult = new() { AutoSize = true, MaximumSize = new Size(640, 0) };

    // Step: source — the receipt printer is the recommendation; the three read-a-database sources stay for
    // POS software that writes its own database or exports.
    private readonly RadioButton rbPrinter = new() { Text = "چاپگر رسید (پیشنهادی)", AutoSize = true };
    /// <summary>
    /// Each source panel is docked to the top and shown or hidden by ShowSourcePanels according to
    /// the checked radio button.
    /// </summary>
    private readonly Panel printerPanel = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly ComboBox printerList = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, RightToLeft = RightToLeft.No };
    private readonly Label printerState = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    /// <summary>
    /// Saved as RequireTotal on a printer source; a loaded config with no value falls back to
    /// checked.
    /// </summary>
    private readonly CheckBox requireTotal = new() { AutoSize = true, Checked = true, Text = "فیش‌های بدون مبلغ (سفارش آشپزخانه/بار) حساب نشوند" };
    /// <summary>
    /// Set by a successful install or from the loaded config, written into the printer source and
    /// handed to PrinterSetup.Remove.
    /// </summary>
    private string? originalPort;   // where the printer pointed before setup, to restore on removal

    private readonly RadioButton rbMssql = new() { Text = "SQL Server (رایج‌ترین)", AutoSize = true };
    private readonly RadioButton rbSqlite = new() { Text = "فایل SQLite", AutoSize = true };
    private readonly RadioButton rbCsv = new() { Text = "پوشه خروجی اکسل/CSV", AutoSize = true };
    private readonly Panel mssqlPanel = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly Panel sqlitePanel = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly Panel csvPanel = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly Panel queryPanel = new() { Dock = DockStyle.Top, AutoSize = true };

    /// <summary>
    /// Editable, so a server not found by the local instance scan can still be typed in.
    /// </summary>
    private readonly ComboBox sqlServer = new() { Width = 300, RightToLeft = RightToLeft.No };
    /// <summary>
    /// Windows login is the default; the sqlAuth handler enables the user and password boxes only
    /// while SQL login is chosen.
    /// </summary>
    private readonly RadioButton winAuth = new() { Text = "ورود ویندوز", AutoSize = true, Checked = true };
    private readonly RadioButton sqlAuth = new() { Text = "نام کاربری و رمز SQL", AutoSize = true };
    private readonly TextBox sqlUser = Ltr(200);
    private readonly TextBox sqlPass = Ltr(200, password: true);
    /// <summary>
    /// Editable; ListDatabasesAsync fills it, but a typed name is used as the initial catalog just
    /// the same.
    /// </summary>
    private readonly ComboBox sqlDb = new() { Width = 300, RightToLeft = RightToLeft.No };
    private readonly TextBox sqliteFile = Ltr(420);
    private readonly TextBox query = new()
        { Width = 640, Multiline = true, Height = 92, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.No,
          Font = new Font("Consolas", 9.5f) };
    private readonly TextBox csvFolder = Ltr(420);
    private readonly ComboBox csvEncoding = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, RightToLeft = RightToLeft.No };
    /// <summary>
    /// Maps each column name the reader expects to the box holding that column's header as written
    /// in the export file. BuildSourceStep fills it before the constructor sets the accessible
    /// names.
    /// </summary>
    private readonly Dictionary<string, TextBox> csvColumns = [];
    /// <summary>
    /// One grid shared by the table listing, the query test and the printer test; each replaces its
    /// DataSource with a new DataTable.
    /// </summary>
    private readonly DataGridView preview = new()
        { Dock = DockStyle.Top, Height = 190, ReadOnly = true, AllowUserToAddRows = false,
          AllowUserToDeleteRows = false, RowHeadersVisible = false,
          AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, BackgroundColor = Color.White };
    /// <summary>
    /// Shared status line: Busy writes its running and failure messages here, and the work it runs
    /// writes the outcome here.
    /// </summary>
    private readonly Label testResult = new() { AutoSize = true, MaximumSize = new Size(640, 0), Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 6) };

    // Step: start
    private readonly Label summary = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    /// <summary>
    /// FillSummary sets its default each time step three is shown; when checked, FinishAsync runs
    /// SkipHistory before closing.
    /// </summary>
    private readonly CheckBox fromNow = new() { AutoSize = true, Text = "فقط فروش‌های از الان به بعد کسر شود (فروش‌های قبلی صندوق نادیده گرفته شوند)" };
    /// <summary>
    /// Seconds between reads, limited to 5 through 300 with a default of 20; LoadExisting clamps
    /// saved values into this range.
    /// </summary>
    private readonly NumericUpDown poll = new() { Minimum = 5, Maximum = 300, Value = 20, Width = 80 };
    private readonly CheckBox autostart = new() { AutoSize = true, Checked = true, Text = "با روشن شدن ویندوز، valnenex در پس‌زمینه اجرا شود (پیشنهاد می‌شود)" };
    private readonly TextBox posInstance = Ltr(240);

    /// <summary>
    /// The order matters: the step panels must exist before they are added to body, BuildSourceStep
    /// must fill csvColumns before their accessible names are set, and LoadExisting must run before
    /// Go(0) so the first page shows the loaded values.
    /// </summary>
    public PosSetupForm(string serverUrl, PosConfig? existing, string? newToken, string? connectorName, string? branchName)
    {
        this.serverUrl = serverUrl.TrimEnd('/');
        this.existing = existing;
        Text = "تنظیمات اتصال صندوق";
        Icon = AppIcon.Load();
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = Ui.Font(10f);
        // Sizes to the working area of the monitor under the cursor. On a 1366×728 working area
        // the form is 780×688 and its minimum size is 640×520.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;   // size to the monitor
        Size = new Size(Math.Min(780, screen.Width - 40), Math.Min(820, screen.Height - 40));
        MinimumSize = new Size(Math.Min(640, screen.Width - 40), Math.Min(520, screen.Height - 40));
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Ui.Canvas;
        title.Font = Ui.Font(15f, FontStyle.Bold);
        title.ForeColor = Ui.Navy;
        stepLabel.ForeColor = Ui.Muted;
        CancelButton = cancel;

        steps =
        [
            BuildKeyStep(connectorName, branchName),
            BuildSourceStep(),
            BuildStartStep()
        ];
        // Every panel fills body and scrolls by itself; all start hidden until Go shows one.
        foreach (var s in steps)
        {
            s.Dock = DockStyle.Fill;
            s.AutoScroll = true;
            s.Visible = false;
            body.Controls.Add(s);
        }

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 10, 16, 10), FlowDirection = FlowDirection.LeftToRight };
        next.BackColor = Ui.Navy;
        next.ForeColor = Color.White;
        next.FlatStyle = FlatStyle.Flat;
        footer.Controls.AddRange([cancel, back, next]);
        // Go clamps the index, so even a click at step 0 stays on step 0; the button is also
        // disabled there.
        back.Click += (_, _) => Go(step - 1);
        // NextAsync catches its own expected failures; the handler awaits it so the gates run in
        // order.
        next.Click += async (_, _) => await NextAsync();

        // Fill is added first and the top bars last: WinForms docks from the end of the
        // collection, so title takes the top, the step label goes under it, the footer takes the
        // bottom and body fills what remains.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(stepLabel);
        Controls.Add(title);

        token.AccessibleName = "کلید اتصال";
        sqlServer.AccessibleName = "سرور SQL";
        sqlUser.AccessibleName = "نام کاربری SQL";
        sqlPass.AccessibleName = "رمز SQL";
        sqlDb.AccessibleName = "پایگاه داده";
        sqliteFile.AccessibleName = "فایل SQLite";
        query.AccessibleName = "کوئری";
        csvFolder.AccessibleName = "پوشه خروجی";
        csvEncoding.AccessibleName = "رمزگذاری متن";
        printerList.AccessibleName = "چاپگر رسید";
        poll.AccessibleName = "فاصله بررسی (ثانیه)";
        posInstance.AccessibleName = "posInstance";
        preview.AccessibleName = "پیش‌نمایش";
        foreach (var (col, box) in csvColumns)
            box.AccessibleName = "ستون " + col;

        // Filling the controls can set ping and sourceTested; Go(0) then shows the key page with
        // those values in place.
        LoadExisting(newToken);
        Go(0);
    }

    /// <summary>
    /// Left-to-right text box for keys, paths, server names and SQL inside a right-to-left form.
    /// </summary>
    private static TextBox Ltr(int width = 640, bool password = false) =>
        new() { Width = width, RightToLeft = RightToLeft.No, UseSystemPasswordChar = password };

    /// <summary>
    /// Label factory; the 660-pixel maximum width makes long hints wrap instead of widening the
    /// page.
    /// </summary>
    private static Label L(string s, bool muted = false, float size = 10f, FontStyle style = FontStyle.Regular) =>
        new() { Text = s, AutoSize = true, MaximumSize = new Size(660, 0), ForeColor = muted ? Ui.Muted : Ui.Navy,
                Font = Ui.Font(size, style), Margin = new Padding(0, 4, 0, 4) };

    /// <summary>
    /// Lays controls right to left and wraps them when the page is narrow.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] items)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 2, 0, 2), FlowDirection = FlowDirection.RightToLeft };
        p.Controls.AddRange(items);
        return p;
    }

    /// <summary>
    /// Stacks controls vertically; docking to the top lets a stack sit above other top-docked parts
    /// of a step.
    /// </summary>
    private static FlowLayoutPanel Stack(params Control[] items)
    {
        var p = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Top };
        p.Controls.AddRange(items);
        return p;
    }

    private static Button Btn(string text, EventHandler onClick)
    {
        var b = new Button { Text = text, AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// When the wizard opens right after a system was created in the panel, connectorName and
    /// branchName add a line saying the key was filled in automatically.
    /// </summary>
    private Panel BuildKeyStep(string? connectorName, string? branchName)
    {
        var p = new Panel();
        var fromPanel = connectorName is null ? "" : $"\nسیستم «{connectorName}» برای {branchName} ساخته شد و کلیدش خودکار اینجا آمد.";
        p.Controls.Add(Stack(
            L("کلید اتصال این کامپیوتر را وارد کن.", style: FontStyle.Bold),
            L("کلید را در پنل از «اتصال صندوق (POS)» ← «افزودن سیستم» می‌سازی؛ هر کلید به یک شعبه وصل است و فروش‌ها از انبار همان شعبه کم می‌شوند." + fromPanel, muted: true),
            Row(token),
            Row(Btn("بررسی کلید", async (_, _) => await CheckKeyAsync())),
            checkResult));
        return p;
    }

    /// <summary>
    /// Returns true and stores ping only when the server answers the ping. The prefix check rejects
    /// a badly formatted key locally, without a request. A 401 status gets a dedicated
    /// revoked-or-invalid message, other server errors show their own message, and network errors
    /// or timeouts get one generic line; any other exception is not caught here.
    /// </summary>
    private async Task<bool> CheckKeyAsync()
    {
        var value = token.Text.Trim();
        if (!value.StartsWith("pos_"))
        {
            Say(checkResult, "کلید باید با pos_ شروع شود.", Ui.Danger);
            return false;
        }

        Say(checkResult, "در حال بررسی…", Ui.Muted);
        // Only the cursor changes and the form stays enabled; messages go to checkResult rather
        // than to the shared status line Busy uses.
        UseWaitCursor = true;
        try
        {
            // The client is disposed as soon as the ping returns; CheckKeyAsync keeps only the
            // PingResult.
            using var api = new PosApi(serverUrl, value);
            ping = await api.PingAsync();
            Say(checkResult, $"✓ کلید معتبر است: {ping.Business} · {ping.Branch} (سیستم «{ping.Connector}»)", Ui.Ok);
            return true;
        }
        catch (PosServerException e)
        {
            // A failed check clears any earlier result so Next cannot move past step one.
            ping = null;
            Say(checkResult, e.Status == HttpStatusCode.Unauthorized
                ? "این کلید معتبر نیست یا لغو شده. در پنل کلید جدید بساز."
                : e.Message, Ui.Danger);
            return false;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            ping = null;
            Say(checkResult, "سرور در دسترس نیست. اینترنت این کامپیوتر را بررسی کن.", Ui.Danger);
            return false;
        }
        finally { UseWaitCursor = false; }
    }

    private Panel BuildSourceStep()
    {
        var p = new Panel();

        // Offers the locally discovered SQL Server instances first; when none are found the two
        // usual local names are offered instead, so Items[0] below always exists.
        foreach (var host in PosSources.LocalSqlInstances())
            sqlServer.Items.Add(host);
        if (sqlServer.Items.Count == 0)
            sqlServer.Items.AddRange(["localhost\\SQLEXPRESS", "localhost"]);
        sqlServer.Text = sqlServer.Items[0]!.ToString();

        // Disabled at start to match the default Windows login; the handler below toggles both
        // boxes with sqlAuth.
        sqlUser.Enabled = sqlPass.Enabled = false;
        sqlAuth.CheckedChanged += (_, _) => sqlUser.Enabled = sqlPass.Enabled = sqlAuth.Checked;

        // SQL Server panel: server and login, a read-only user hint, then the database box with
        // buttons to list databases and to list tables with row counts.
        mssqlPanel.Controls.Add(Stack(
            Row(L("سرور:"), sqlServer, winAuth, sqlAuth),
            Row(L("کاربر:"), sqlUser, L("رمز:"), sqlPass),
            L("بهتر است یک کاربر «فقط خواندنی» بسازی (راهنمای نصب، بخش SQL Server).", muted: true, size: 9f),
            Row(L("پایگاه داده:"), sqlDb, Btn("فهرست پایگاه‌ها", async (_, _) => await ListDatabasesAsync()),
                Btn("جدول‌ها و تعداد ردیف", async (_, _) => await ListTablesAsync()))));

        sqlitePanel.Controls.Add(Stack(
            Row(L("فایل:"), sqliteFile, Btn("انتخاب…", (_, _) =>
            {
                using var dialog = new OpenFileDialog { Filter = "SQLite (*.db;*.sqlite;*.sqlite3)|*.db;*.sqlite;*.sqlite3|همه فایل‌ها|*.*" };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    sqliteFile.Text = dialog.FileName;
            }), Btn("جدول‌ها و تعداد ردیف", async (_, _) => await ListTablesAsync()))));

        // The hint lists the required aliases id, name and qty and the :after placeholder, which
        // is what TestSourceAsync checks after the first rows come back.
        queryPanel.Controls.Add(Stack(
            L("کوئری خواندن اقلام فاکتور. ستون‌ها باید این نام‌ها را داشته باشند: id، name، qty (و بهتر است receipt_id، code، sold_at، voided) و :after در شرط باشد.", muted: true, size: 9f),
            query));

        // auto is selected by default; LoadExisting falls back to it when a saved encoding is not
        // one of these three.
        csvEncoding.Items.AddRange(["auto", "utf-8", "windows-1256"]);
        csvEncoding.SelectedIndex = 0;
        // Four columns hold two label-and-box pairs per row, so the seven columns take four rows,
        // with one pair on the last.
        var csvGrid = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, RightToLeft = RightToLeft.Yes };
        foreach (var (col, label) in new[]
        {
            ("id", "شماره ردیف (id)"), ("name", "نام کالا"), ("qty", "تعداد"),
            ("receipt_id", "شماره فاکتور"), ("code", "کد کالا"), ("sold_at", "تاریخ"), ("voided", "ابطال")
        })
        {
            // Each box starts with the expected name itself; CurrentSource saves only the boxes
            // whose text differs, so an untouched grid saves no column mapping.
            var box = Ltr(140);
            box.Text = col;
            csvColumns[col] = box;
            csvGrid.Controls.Add(L(label, size: 9f));
            csvGrid.Controls.Add(box);
        }
        csvPanel.Controls.Add(Stack(
            Row(L("پوشه:"), csvFolder, Btn("انتخاب…", (_, _) =>
            {
                using var dialog = new FolderBrowserDialog { Description = "پوشه‌ای که صندوق خروجی فروش را در آن ذخیره می‌کند" };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    csvFolder.Text = dialog.SelectedPath;
            })),
            L("نام سرستون‌های فایل خروجی (همان‌طور که در فایل است؛ فارسی هم می‌شود):", muted: true, size: 9f),
            csvGrid,
            Row(L("رمزگذاری متن:"), csvEncoding, L("(auto معمولاً درست است)", muted: true, size: 9f))));

        // Passing null lets FillPrinters pick a receipt-like printer by name.
        FillPrinters(null);
        // Another printer means the earlier test no longer applies.
        printerList.SelectedIndexChanged += (_, _) => { ShowPrinterState(); sourceTested = false; };
        printerPanel.Controls.Add(Stack(
            L("valnenex رسیدی را که برای مشتری چاپ می‌شود می‌خواند و اقلامش را از انبار کم می‌کند. برنامه صندوق هیچ تغییری نمی‌خواهد و رسید مثل همیشه چاپ می‌شود.", muted: true, size: 9f),
            Row(L("چاپگر رسید:"), printerList, Btn("تازه کردن فهرست", (_, _) => FillPrinters(printerList.Text))),
            Row(Btn("نصب واسط رسید (یک بار)", async (_, _) => await InstallPrinterAsync()),
                Btn("برگرداندن چاپگر به حالت قبل", async (_, _) => await RemovePrinterAsync())),
            printerState,
            requireTotal,
            L("ویندوز یک بار اجازه مدیر (Administrator) می‌خواهد؛ «Yes» را بزن. بعد «آزمایش و پیش‌نمایش» یک رسید آزمایشی چاپ می‌کند و نشان می‌دهد چه خوانده شد.", muted: true, size: 9f)));

        // All four radio buttons share one parent, which makes them mutually exclusive; the
        // Windows and SQL login buttons sit in a different row and form their own group.
        var kind = Row(rbPrinter, rbMssql, rbSqlite, rbCsv);
        // CheckedChanged fires on both the button being cleared and the one being set; reacting
        // only to the set one runs ShowSourcePanels once per switch.
        foreach (var rb in new[] { rbPrinter, rbMssql, rbSqlite, rbCsv })
            rb.CheckedChanged += (_, _) => { if (rb.Checked) ShowSourcePanels(); };
        // Setting the default fires the handler, which sets the first panel visibility.
        rbPrinter.Checked = true;

        var testRow = Row(Btn("آزمایش و پیش‌نمایش", async (_, _) => await TestSourceAsync()));
        testRow.Dock = DockStyle.Top;

        // Top-docked controls added later sit higher, so the page reads, from the top: heading and
        // source choice, the source panels, the test button, the result line and the preview grid.
        p.Controls.Add(preview);
        p.Controls.Add(testResult);
        p.Controls.Add(testRow);
        p.Controls.Add(queryPanel);
        p.Controls.Add(csvPanel);
        p.Controls.Add(sqlitePanel);
        p.Controls.Add(mssqlPanel);
        p.Controls.Add(printerPanel);
        p.Controls.Add(Stack(L("فروش‌ها را از کجا بخوانیم؟", style: FontStyle.Bold),
            L("برای بیشتر کافه‌ها «چاپگر رسید» ساده‌ترین است. روش‌های دیگر فقط وقتی که برنامه صندوق پایگاه داده یا خروجی اکسل دارد.", muted: true, size: 9f),
            kind));
        return p;
    }

    /// <summary>The type currently chosen, as the config spells it.</summary>
    private string SourceType =>
        rbPrinter.Checked ? "printer" :
        rbSqlite.Checked ? "sqlite" :
        rbCsv.Checked ? "csv-folder" : "mssql";

    /// <summary>
    /// Only the SQL sources show the query box. A query is replaced only when it is blank or still
    /// equals one of the two defaults, so switching between SQL Server and SQLite swaps the default
    /// while an edited query is kept.
    /// </summary>
    private void ShowSourcePanels()
    {
        mssqlPanel.Visible = rbMssql.Checked;
        sqlitePanel.Visible = rbSqlite.Checked;
        csvPanel.Visible = rbCsv.Checked;
        printerPanel.Visible = rbPrinter.Checked;
        queryPanel.Visible = !rbCsv.Checked && !rbPrinter.Checked;
        // Only replace the query when it is empty or still one of our own defaults.
        if (!rbCsv.Checked && !rbPrinter.Checked && (string.IsNullOrWhiteSpace(query.Text) || query.Text == DefaultMssqlQuery || query.Text == DefaultSqliteQuery))
            query.Text = rbSqlite.Checked ? DefaultSqliteQuery : DefaultMssqlQuery;
        sourceTested = false;
    }

    /// <summary>
    /// An explicit database overrides the selected one; ListDatabasesAsync passes master. The
    /// builder asks for read-only intent, accepts the server certificate without validation and
    /// gives up connecting after 10 seconds. The user name and password are added only when SQL
    /// login is chosen.
    /// </summary>
    private string MssqlConnectionString(string? database = null)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = sqlServer.Text.Trim(),
            InitialCatalog = database ?? sqlDb.Text.Trim(),
            IntegratedSecurity = winAuth.Checked,
            TrustServerCertificate = true,
            ConnectTimeout = 10,
            ApplicationName = "PelviTor (read only)",
            ApplicationIntent = ApplicationIntent.ReadOnly
        };
        if (sqlAuth.Checked)
        {
            b.UserID = sqlUser.Text.Trim();
            b.Password = sqlPass.Text;
        }
        return b.ConnectionString;
    }

    /// <summary>
    /// Builds a new source from the controls on every call. For CSV only renamed columns are kept:
    /// if the qty box holds Count and the others are untouched, Columns is {"qty": "Count"}. The
    /// printer source also records the forward name derived from the chosen printer and the
    /// remembered original port.
    /// </summary>
    private PosSource CurrentSource()
    {
        return SourceType switch
        {
            "printer" => new PosSource
            {
                Type = "printer",
                Printer = printerList.Text,
                ForwardTo = PrinterSetup.ForwardName(printerList.Text),
                OriginalPort = originalPort,
                RequireTotal = requireTotal.Checked
            },
            "sqlite" => new PosSource { Type = "sqlite", File = sqliteFile.Text.Trim(), Query = query.Text.Trim() },
            "csv-folder" => new PosSource
            {
                Type = "csv-folder",
                Folder = csvFolder.Text.Trim(),
                Encoding = csvEncoding.Text,
                Columns = csvColumns.Where(c => !string.IsNullOrWhiteSpace(c.Value.Text) && c.Value.Text.Trim() != c.Key)
                                    .ToDictionary(c => c.Key, c => c.Value.Text.Trim())
            },
            _ => new PosSource { Type = "mssql", ConnectionString = MssqlConnectionString(), Query = query.Text.Trim() }
        };
    }

    /// <summary>
    /// Lists databases off the UI thread. The first one is selected only when the database box is
    /// empty, so a typed name is kept.
    /// </summary>
    private async Task ListDatabasesAsync()
    {
        await Busy(async () =>
        {
            // Listing only needs the master database, not access to the POS database itself.
            var dbs = await Task.Run(() => PosSources.Databases(MssqlConnectionString("master")));   // listing needs access to master only
            sqlDb.Items.Clear();
            foreach (var d in dbs)
                sqlDb.Items.Add(d);
            if (dbs.Count > 0 && string.IsNullOrWhiteSpace(sqlDb.Text))
                sqlDb.SelectedIndex = 0;
            Say(testResult, Ui.Fa(dbs.Count) + " پایگاه داده پیدا شد. پایگاه داده صندوق را انتخاب کن.", Ui.Ok);
        });
    }

    /// <summary>
    /// Works for both SQL Server and SQLite because it reads through CurrentSource. Tables are
    /// sorted by row count, largest first, and the message asks the user to record a test sale and
    /// press again, so the table whose count grows can be spotted.
    /// </summary>
    private async Task ListTablesAsync()
    {
        await Busy(async () =>
        {
            var source = CurrentSource();
            var tables = await Task.Run(() => PosSources.TableSizes(source));
            var grid = new DataTable();
            grid.Columns.Add("جدول");
            // Typed as long so the grid sorts the counts as numbers.
            grid.Columns.Add("تعداد ردیف", typeof(long));
            foreach (var (name, rows) in tables.OrderByDescending(t => t.Item2))
                grid.Rows.Add(name, rows);
            preview.DataSource = grid;
            Say(testResult, "یک فروش آزمایشی در صندوق ثبت کن و دوباره این دکمه را بزن: جدولی که تعدادش زیاد شد، جدول اقلام فاکتور است.", Ui.Navy);
        });
    }

    /// <returns>Whether the source could be read.</returns>
    private async Task<bool> TestSourceAsync()
    {
        bool ok = false;
        if (SourceType == "printer")
        {
            // Export the menu from the server, print a test receipt and show what was read.
            await Busy(async () => ok = await TestPrinterAsync());
            // A failed printer test also clears sourceTested, because it is assigned the result.
            sourceTested = ok;
            return ok;
        }

        // The grid gets the seven expected columns up front so CSV and SQL previews look the same.
        await Busy(async () =>
        {
            var source = CurrentSource();
            var grid = new DataTable();
            foreach (var col in new[] { "id", "receipt_id", "code", "name", "qty", "sold_at", "voided" })
                grid.Columns.Add(col);

            List<SaleLine> lines;
            if (source.Type == "csv-folder")
            {
                // Throwing sends the sentence through Busy and Friendly instead of reading a
                // missing folder.
                if (!Directory.Exists(source.Folder))
                    throw new DirectoryNotFoundException("پوشه پیدا نشد.");
                var files = PosSources.CsvFiles(source);
                // An existing but empty folder still passes, with a warning, because exports may
                // arrive after setup.
                if (files.Count == 0)
                {
                    Say(testResult, "پوشه پیدا شد ولی فعلاً فایل CSV ندارد. یک خروجی فروش در آن ذخیره کن و دوباره آزمایش کن (یا ادامه بده).", Ui.Warn);
                    sourceTested = ok = true;
                    return;   // allow continuing; the folder may be filled later
                }
                // Only the first file returned by CsvFiles is read for the preview.
                lines = await Task.Run(() => PosSources.CsvLines(source, files[0]));
            }
            else
            {
                var rows = await Task.Run(() => PosSources.ReadSql(source, 0, 20));
                // Column names come from the first row and are compared case-insensitively; an
                // empty result gives an empty set.
                var cols = rows.FirstOrDefault()?.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
                // A column counts as missing only when rows came back, so an empty result passes
                // this check and is reported as "no sales yet" below.
                var missing = new[] { "id", "name", "qty" }.Where(c => rows.Count > 0 && !cols.Contains(c)).ToList();
                if (missing.Count > 0)
                {
                    Say(testResult, "کوئری اجرا شد ولی این ستون‌ها را ندارد: " + string.Join("، ", missing) + ". با AS نام‌گذاری کن.", Ui.Danger);
                    return;
                }
                // FromRow can return null for a row it cannot use, and OfType drops those.
                lines = rows.Select(SaleLine.FromRow).OfType<SaleLine>().ToList();
            }

            // At most 20 lines are previewed; voided shows as one or zero.
            foreach (var l in lines.Take(20))
                grid.Rows.Add(l.ExternalId, l.ReceiptId, l.Code, l.Name, l.Qty, l.SoldAt, l.Voided ? "۱" : "۰");
            preview.DataSource = grid;

            // Lines whose quantity is zero are counted and mentioned in the message, but do not
            // fail the test.
            var zeroQty = lines.Count(l => l.Qty == 0);
            Say(testResult, lines.Count == 0
                ? "اتصال درست است ولی هنوز فروشی برنگشت. اگر صندوق فروش دارد، کوئری یا نام جدول را بررسی کن."
                : "✓ خوانده شد. " + Ui.Fa(lines.Count) + " ردیف نمونه بالا است؛ نام کالا و تعداد را با فیش صندوق مقایسه کن."
                  + (zeroQty > 0 ? " (" + Ui.Fa(zeroQty) + " ردیف تعداد صفر یا نامعتبر دارد)" : ""),
                lines.Count == 0 ? Ui.Warn : Ui.Ok);
            sourceTested = ok = true;
        });
        return ok;
    }

    /// <summary>
    /// The test passes only when the bridge has been installed on the printer, a test receipt
    /// printed through the real spooler reaches the bridge within 60 seconds, and the bridge
    /// reports it as printed on the real printer. Items read from the receipt are shown but do not
    /// decide the result.
    /// </summary>
    private async Task<bool> TestPrinterAsync()
    {
        var name = printerList.Text;
        if (name.Length == 0 || !PrinterSetup.IsInstalled(name))
        {
            Say(testResult, "اول «نصب واسط رسید» را بزن.", Ui.Warn);
            return false;
        }

        // A fixed folder under the user's temp directory, emptied before every test.
        var dir = Path.Combine(Path.GetTempPath(), "PelviTor", "receipt-test");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);   // a stale receipt would be mistaken for this print
        Directory.CreateDirectory(dir);

        // The menu is exported first so the receipt can be identified by name, exactly as it will be in use.
        var menu = new List<MenuName>();
        try
        {
            // Uses the token currently in the box, even if it has not been checked again.
            using var api = new PosApi(serverUrl, token.Text.Trim());
            menu = await api.MenuAsync();
        }
        catch (Exception e) when (e is PosServerException or HttpRequestException or TaskCanceledException)
        {
            // The test still runs without a menu.
        }
        // Written as a JSON array of name and price objects at the path PrinterBridge.MenuFile
        // gives; when the menu request failed this is an empty array.
        File.WriteAllText(PrinterBridge.MenuFile(dir),
            System.Text.Json.JsonSerializer.Serialize(menu.Select(m => new { name = m.Name, price = m.Price })));

        // The bridge is disposed when the method returns, including on the early failure returns
        // below.
        using var bridge = new PrinterBridge(CurrentSource(), dir, null);
        // Continuations run asynchronously, so the thread raising ReceiptHandled does not run the
        // rest of this method inline.
        var got = new TaskCompletionSource<ReceiptEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first receipt; later ones are ignored.
        bridge.ReceiptHandled += e => got.TrySetResult(e);
        try
        {
            // Starting the bridge throws SocketException when its port is already taken; that case
            // gets its own message.
            bridge.Start();
        }
        catch (System.Net.Sockets.SocketException)
        {
            Say(testResult, "درگاه ۹۱۰۰ دست برنامه دیگری است. valnenex را از آیکون کنار ساعت کامل ببند و دوباره باز کن.", Ui.Danger);
            return false;
        }
        Say(testResult, "در حال چاپ رسید آزمایشی…", Ui.Muted);

        // Print through the real spooler, off the UI thread.
        await Task.Run(() => PrintSample(name, menu));
        // Waits for whichever finishes first; after 60 seconds with no receipt the test fails.
        if (await Task.WhenAny(got.Task, Task.Delay(TimeSpan.FromSeconds(60))) != got.Task)
        {
            Say(testResult, "رسید آزمایشی به valnenex نرسید. صف چاپ ویندوز را نگاه کن (چاپگر خطا ندارد؟) و دوباره آزمایش کن.", Ui.Danger);
            return false;
        }

        // Safe to read Result here because WhenAny returned the completed receipt task.
        var ev = got.Task.Result;
        // A receipt event without a parsed receipt gives an empty item list.
        var items = ev.Receipt?.Items ?? [];
        var grid = new DataTable();
        grid.Columns.Add("قلم");
        grid.Columns.Add("تعداد");
        grid.Columns.Add("در منو");
        foreach (var it in items)
            grid.Rows.Add(it.Name, Ui.Fa(it.Qty), it.OnMenu ? "✓" : "—");
        preview.DataSource = grid;

        var printed = ev.Printed ? "رسید چاپ شد" : "رسید چاپ نشد! چاپگر را روشن/وصل کن";
        Say(testResult, items.Count > 0
            ? $"✓ {printed} و {Ui.Fa(items.Count)} قلم خوانده شد (جدول پایین). اگر درست است «بعدی» را بزن. بعد یک فیش واقعی از برنامه صندوق بگیر و در پنل ببین."
            : printed + " ولی قلمی خوانده نشد. اگر منوی پنل خالی است اول منو را وارد کن؛ وگرنه با پشتیبانی تماس بگیر.",
            ev.Printed && items.Count > 0 ? Ui.Ok : Ui.Warn);
        // Returns whether the real printer printed, which becomes the value of sourceTested.
        return ev.Printed;
    }

    /// <summary>A small test receipt drawn through System.Drawing on the chosen printer.</summary>
    private static void PrintSample(string printer, List<MenuName> menu)
    {
        // Takes the first two menu items with a positive price, with quantities 2 and 3. For
        // prices 50,000 and 80,000 the lines total 100,000 and 240,000, and the grand total is
        // 340,000.
        var picks = menu.Where(m => m.Price > 0).Take(2).Select((m, i) => (name: m.Name, qty: i + 2m, price: m.Price)).ToList();
        // Without priced menu items two fixed items are used: 2 × 120,000 = 240,000 and 3 × 70,000
        // = 210,000, for a grand total of 450,000.
        if (picks.Count == 0)
            picks = [("لاته", 2m, 120_000m), ("اسپرسو", 3m, 70_000m)];

        // Invariant N0 formatting, for example 240000 prints as 240,000.
        string N(decimal v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        // The time of day makes each test receipt number differ from the last.
        var lines = new List<string> { "valnenex - رسید آزمایشی", $"شماره فیش: {DateTime.Now:HHmmss}", "--------------------------" };
        // Columns are separated by three spaces on purpose; PrintPage splits on runs of three or
        // more whitespace characters.
        foreach (var (name, qty, price) in picks)
            lines.Add($"{name}   {qty:0}   {N(qty * price)}");
        lines.Add("--------------------------");
        lines.Add("جمع کل: " + N(picks.Sum(i => i.qty * i.price)));
        lines.Add("");

        // StandardPrintController prints without the printing progress dialog.
        using var doc = new System.Drawing.Printing.PrintDocument
        {
            DocumentName = "PelviTor test",
            PrintController = new System.Drawing.Printing.StandardPrintController()
        };
        doc.PrinterSettings.PrinterName = printer;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var b = g.VisibleClipBounds;
            using var font = new Font("Tahoma", 10f);
            using var rtl = new StringFormat(StringFormatFlags.DirectionRightToLeft);
            using var center = new StringFormat() { Alignment = StringAlignment.Center };
            using var left = new StringFormat() { Alignment = StringAlignment.Near };
            float y = b.Top + 4;
            float h = font.GetHeight(g) * 1.35f;
            foreach (var line in lines)
            {
                // Item lines split into name, quantity and amount. Title, separator and total
                // lines have no triple spaces, stay one column and are drawn right to left only.
                var cols = System.Text.RegularExpressions.Regex.Split(line, @"\s{3,}");
                var r = new RectangleF(b.Left + 4, y, b.Width - 8, h);
                // The first column is drawn right to left, so it starts at the right edge.
                g.DrawString(cols[0], font, Brushes.Black, r, rtl);
                if (cols.Length == 3)
                {
                    // Quantity is centered in a band from 35% to 55% of the width; the amount is
                    // drawn near-aligned at the left edge.
                    g.DrawString(cols[1], font, Brushes.Black, new RectangleF(r.X + r.Width * 0.35f, y, r.Width * 0.20f, h), center);
                    g.DrawString(cols[2], font, Brushes.Black, r, left);
                }
                // Each line moves down by 1.35 times the font height.
                y += h;
            }
        };
        // Printing blocks, which is why the caller runs this in Task.Run.
        doc.Print();
    }

    /// <summary>Run a blocking action with the UI locked and a readable sentence on failure.</summary>
    private async Task Busy(Func<Task> work)
    {
        // Disabling the whole form stops a second action from starting while this one runs.
        // Exceptions are shown on testResult and not rethrown, so the caller cannot see a failure
        // except through its own flags.
        UseWaitCursor = true;
        Enabled = false;
        Say(testResult, "در حال اجرا…", Ui.Muted);
        try
        {
            await work();
        }
        catch (Exception e)
        {
            Say(testResult, Friendly(e), Ui.Danger);
        }
        finally
        {
            Enabled = true;
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Maps well-known SQL Server error numbers to a sentence: 18456 failed login, 4060 database
    /// cannot be opened, 208 unknown table, 207 unknown column, and -1, 2 or 53 server unreachable.
    /// Other SQL Server and SQLite errors keep their message behind a prefix; everything else shows
    /// its own message.
    /// </summary>
    private static string Friendly(Exception e) => e switch
    {
        SqlException s when s.Number == 18456 => "ورود به SQL Server ناموفق بود: نام کاربری یا رمز اشتباه است.",
        SqlException s when s.Number == 4060 => "پایگاه داده پیدا نشد یا این کاربر به آن دسترسی ندارد.",
        SqlException s when s.Number == 208 => "جدول در کوئری پیدا نشد: " + s.Message,
        SqlException s when s.Number == 207 => "ستون در کوئری پیدا نشد: " + s.Message,
        SqlException s when s.Number is -1 or 2 or 53 => "به SQL Server وصل نشد. نام سرور را بررسی کن و مطمئن شو سرویس SQL Server روشن است.",
        SqlException s => "خطای SQL Server: " + s.Message,
        SqliteException s => "خطای SQLite: " + s.Message,
        FileNotFoundException or DirectoryNotFoundException => e.Message,
        _ => e.Message
    };

    // ---- Step 3 ----------------------------------------------------------
    private Panel BuildStartStep()
    {
        // The last page: a summary of key and source, the from-now choice, the poll interval,
        // autostart and the advanced posInstance name.
        var p = new Panel();
        p.Controls.Add(Stack(
            L("آماده شروع", size: 11f, style: FontStyle.Bold),
            summary,
            fromNow,
            L("اگر تیک بخورد، فقط فروش‌هایی که از همین لحظه ثبت می‌شوند از موجودی کم می‌شوند. قبلش موجودی واقعی را در پنل بشمار (موجودی ← شمارش انبار).", muted: true, size: 9f),
            Row(L("هر چند ثانیه فروش جدید بررسی شود:"), poll),
            autostart,
            L("پیشرفته — فقط اگر دو کامپیوتر یک پایگاه داده را با دو آدرس مختلف می‌خوانند، در هر دو یک نام یکسان بگذار:", muted: true, size: 9f),
            Row(L("posInstance:"), posInstance)));
        return p;
    }

    // ---- Navigation ------------------------------------------------------
    private void Go(int to)
    {
        // Clamping keeps the index valid: Go(-1) shows step 0 and Go(3) shows step 2.
        step = Math.Clamp(to, 0, steps.Length - 1);
        for (var i = 0; i < steps.Length; i++)
            steps[i].Visible = i == step;
        title.Text = step switch { 0 => "۱. کلید اتصال", 1 => "۲. منبع فروش صندوق", _ => "۳. شروع" };
        stepLabel.Text = "مرحله " + Ui.Fa(step + 1) + " از ۳";
        back.Enabled = step > 0;
        next.Text = step == steps.Length - 1 ? "ذخیره و شروع" : "بعدی";
        // The summary is rebuilt every time step three is shown, so it reflects the latest
        // choices.
        if (step == 2) FillSummary();
    }

    /// <summary>
    /// Each step is checked only when its flag is missing: a held ping skips the key check, and
    /// sourceTested skips the source test. A failed check keeps the wizard on the same step.
    /// </summary>
    private async Task NextAsync()
    {
        if (step == 0)
        {
            if (ping is null && !await CheckKeyAsync()) return;
            Go(1); return;
        }
        if (step == 1)
        {
            if (!sourceTested && !await TestSourceAsync()) return;
            Go(2); return;
        }
        await FinishAsync();
    }

    private void FillSummary()
    {
        var what = SourceType switch
        {
            "sqlite" => "فایل SQLite: " + sqliteFile.Text,
            "csv-folder" => "پوشه خروجی: " + csvFolder.Text,
            "printer" => "چاپگر رسید: " + printerList.Text,
            _ => "SQL Server: " + sqlServer.Text + " / " + sqlDb.Text
        };
        // Fields come from ping and show empty when it is null.
        summary.Text = $"کافه: {ping?.Business}\nشعبه: {ping?.Branch}\nسیستم: {ping?.Connector}\nمنبع: {what}";

        // The config is built only to get SourceKey, which names the state file kept next to the
        // config file.
        var cfg = BuildConfig();
        // "From now" is the default only when no position is remembered for this source.
        var statePath = Path.Combine(Path.GetDirectoryName(AppPaths.PosConfigFile)!, "state-" + cfg.SourceKey() + ".json");
        // Reset on every visit to this step: checked only for SQL sources with no saved read
        // position.
        fromNow.Checked = !File.Exists(statePath) && cfg.Source.Type is not ("csv-folder" or "printer");
        // Hidden for the printer, which has no earlier sales to skip.
        fromNow.Visible = cfg.Source.Type != "printer";   // the printer has no "past" to walk
    }

    /// <summary>
    /// Builds the config from the current controls; connector, business and branch stay null when
    /// no ping is held.
    /// </summary>
    private PosConfig BuildConfig()
    {
        var source = CurrentSource();
        // posInstance is written only when the box is not blank.
        if (!string.IsNullOrWhiteSpace(posInstance.Text))
            source.PosInstance = posInstance.Text.Trim();

        return new PosConfig
        {
            ServerUrl = serverUrl,
            Token = token.Text.Trim(),
            PollSeconds = (int)poll.Value,
            Source = source,
            Connector = ping?.Connector,
            Business = ping?.Business,
            Branch = ping?.Branch
        };
    }

    /// <summary>
    /// Runs in this order: validate, save the config, optionally skip history, set autostart, log,
    /// then close with OK. Any exception shows a message box and leaves the wizard open on step
    /// three.
    /// </summary>
    private async Task FinishAsync()
    {
        var cfg = BuildConfig();
        // A printer source cannot be saved until the bridge is installed on the chosen printer.
        if (cfg.Source.Type == "printer" && !PrinterSetup.IsInstalled(cfg.Source.Printer ?? ""))
        {
            MessageBox.Show(this, "اول در مرحله قبل «نصب واسط رسید» را بزن.", "valnenex", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            return;
        }
        try
        {
            cfg.Validate();
            cfg.Save(AppPaths.PosConfigFile);
            if (fromNow.Checked)
            {
                // The syncer exists only to record the current position, so earlier sales are not
                // deducted; it is disposed once that finishes.
                using var syncer = new PosSyncer(cfg);
                await Task.Run(syncer.SkipHistory);
            }
            Autostart.Enabled = autostart.Checked;
            PosLog.Write($"setup saved · {cfg.Source.Type} ({cfg.SourceKey()}) · {cfg.Business} / {cfg.Branch} · from now: {fromNow.Checked}");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "ذخیره نشد: " + Friendly(e), "valnenex", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }
    }

    private void LoadExisting(string? newToken)
    {
        // Autostart is checked for a first setup, and otherwise mirrors the current autostart
        // setting.
        autostart.Checked = existing is null || Autostart.Enabled;
        if (existing is not null)
        {
            token.Text = existing.Token ?? "";
            // Saved values outside 5 to 300 are clamped: 2 becomes 5 and 600 becomes 300.
            poll.Value = Math.Clamp(existing.PollSeconds, (int)poll.Minimum, (int)poll.Maximum);
            posInstance.Text = existing.Source.PosInstance ?? "";
            switch (existing.Source.Type)
            {
                case "printer":
                    // Checking the radio button runs ShowSourcePanels before the saved fields are
                    // restored below.
                    rbPrinter.Checked = true;
                    originalPort = existing.Source.OriginalPort;
                    requireTotal.Checked = existing.Source.RequireTotal ?? true;
                    FillPrinters(existing.Source.Printer);
                    break;
                case "sqlite":
                    rbSqlite.Checked = true;
                    sqliteFile.Text = existing.Source.File ?? "";
                    query.Text = existing.Source.Query ?? DefaultSqliteQuery;
                    break;
                case "csv-folder":
                    rbCsv.Checked = true;
                    csvFolder.Text = existing.Source.Folder ?? "";
                    var enc = existing.Source.Encoding;
                    // An unknown or missing saved encoding falls back to auto.
                    csvEncoding.SelectedItem = enc is not null && csvEncoding.Items.Contains(enc) ? enc : "auto";
                    // Only columns the grid knows are restored; other saved keys are ignored.
                    foreach (var (col, name) in existing.Source.Columns ?? new Dictionary<string, string>())
                        if (csvColumns.TryGetValue(col, out var box))
                            box.Text = name;
                    break;
                default:
                    rbMssql.Checked = true;
                    try
                    {
                        // The saved connection string is split back into the SQL Server controls;
                        // an unparsable one leaves the defaults in place.
                        var b = new SqlConnectionStringBuilder(existing.Source.ConnectionString ?? "");
                        sqlServer.Text = b.DataSource;
                        sqlDb.Text = b.InitialCatalog;
                        winAuth.Checked = b.IntegratedSecurity;
                        sqlAuth.Checked = !b.IntegratedSecurity;
                        sqlUser.Text = b.UserID;
                        sqlPass.Text = b.Password;
                    }
                    catch (ArgumentException) { /* keep what the user typed */ }
                    query.Text = existing.Source.Query ?? DefaultMssqlQuery;
                    break;
            }
            // A saved source counts as tested, so Next does not force a new test.
            sourceTested = true;
            // A saved business name rebuilds ping without calling the server, so the key step can
            // be passed directly.
            if (existing.Business is not null)
                ping = new PingResult(existing.Connector ?? "", existing.Business, existing.Branch ?? "");
        }

        // A newly created key that differs from the saved one replaces it and must be checked
        // again.
        if (newToken is not null && newToken != token.Text)
        {
            token.Text = newToken;
            ping = null;   // verify the pasted key
        }
        // Attached only after the loaded values are set, so filling the box above does not clear
        // ping.
        token.TextChanged += (_, _) => ping = null;

        if (ping is not null)
            Say(checkResult, $"✓ {ping.Business} · {ping.Branch} (سیستم «{ping.Connector}»)", Ui.Ok);

        // ShowSourcePanels clears sourceTested, which is why the next line sets it again for a
        // loaded config.
        ShowSourcePanels();
        if (existing is not null) sourceTested = true;   // the saved source is what it is
    }

    /// <summary>
    /// Sets text and colour together, so every status line shows its tone with its message.
    /// </summary>
    private static void Say(Label l, string text, Color color)
    {
        l.Text = text;
        l.ForeColor = color;
    }

    /// <summary>
    /// Installs the bridge on the chosen printer with the bridge's default port and keeps the port
    /// the printer used before, for later restore. A successful install clears sourceTested so a
    /// test print is needed. The printer state is refreshed afterwards, whether or not the install
    /// succeeded.
    /// </summary>
    private async Task InstallPrinterAsync()
    {
        var name = printerList.Text;
        if (name.Length == 0) { ShowPrinterState(); return; }
        await Busy(async () =>
        {
            var r = await Task.Run(() => PrinterSetup.Install(name, PrinterBridge.DefaultPort));
            if (!r.Ok)
            {
                Say(testResult, "نصب نشد: " + r.Message, Ui.Danger);
                return;
            }
            originalPort = r.OriginalPort;
            sourceTested = false;
            Say(testResult, "✓ نصب شد. حالا «آزمایش و پیش‌نمایش» را بزن تا یک رسید آزمایشی چاپ و خوانده شود.", Ui.Ok);
        });
        ShowPrinterState();
    }

    /// <summary>
    /// Does nothing but refresh the state unless the bridge is installed on the chosen printer.
    /// originalPort is null when it was neither captured by an install in this session nor loaded
    /// from the config.
    /// </summary>
    private async Task RemovePrinterAsync()
    {
        var name = printerList.Text;
        if (name.Length == 0 || !PrinterSetup.IsInstalled(name)) { ShowPrinterState(); return; }
        await Busy(async () =>
        {
            var r = await Task.Run(() => PrinterSetup.Remove(name, originalPort));
            Say(testResult, r.Ok ? "✓ چاپگر مثل قبل مستقیم چاپ می‌کند (valnenex دیگر رسیدها را نمی‌خواند)." : "انجام نشد: " + r.Message, r.Ok ? Ui.Ok : Ui.Danger);
        });
        ShowPrinterState();
    }

    /// <summary>
    /// Lists installed printers, leaving out the bridge's own forward printers and known virtual
    /// printers, matched by prefix without regard to case. The printer asked for is kept when it is
    /// still present; otherwise the first name matching common receipt-printer words is picked, or
    /// the first printer at all.
    /// </summary>
    private void FillPrinters(string? keep)
    {
        printerList.Items.Clear();
        var names = RawPrinter.Installed()
            .Where(n => !n.StartsWith("PelviTor Out - ") && !NotReceiptPrinters.Any(x => n.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        foreach (var n in names) printerList.Items.Add(n);
        var pick = keep is { Length: > 0 } && names.Contains(keep)
            ? keep
            : names.FirstOrDefault(n => Regex.IsMatch(n, "bixolon|srp|receipt|thermal|pos|xprinter|tm-|rongta|sewoo|80", RegexOptions.IgnoreCase))
              ?? names.FirstOrDefault();
        // With no printers nothing is selected, and ShowPrinterState reports that none are
        // installed.
        if (pick is not null) printerList.SelectedItem = pick;
        ShowPrinterState();
    }

    /// <summary>
    /// Reports one of three states: no printers at all, the bridge installed on the chosen printer,
    /// or not yet installed.
    /// </summary>
    private void ShowPrinterState()
    {
        if (printerList.Items.Count == 0)
        {
            Say(printerState, "هیچ چاپگری روی این کامپیوتر نصب نیست. اول درایور چاپگر رسید (مثلاً BIXOLON SRP-E300) را نصب کن و «تازه کردن فهرست» را بزن.", Ui.Danger);
            return;
        }
        Say(printerState,
            PrinterSetup.IsInstalled(printerList.Text)
                ? "✓ رسیدهای «" + printerList.Text + "» از valnenex رد می‌شوند."
                : "هنوز وصل نیست: «نصب واسط رسید» را بزن.",
            PrinterSetup.IsInstalled(printerList.Text) ? Ui.Ok : Ui.Warn);
    }
}
