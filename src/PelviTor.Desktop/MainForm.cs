/*
 * Hosts a web panel in a WebView2 control above a status strip and a tray icon, and runs a POS
 * sync loop (PosSyncer) plus, for printer-sourced configs, a receipt bridge (PrinterBridge). The
 * constructor builds the UI and calls StartPos, which loads the POS config and rebuilds the syncer
 * and bridge from it. OpenPosSetup stops the bridge, runs the setup dialog, then calls StartPos
 * again. InitWebAsync starts the browser and is reached from OnShown, ShowFromTray and the reload
 * button, with webStarted guarding it. Syncer and bridge events update controls only through
 * BeginInvoke. While a syncer exists, closing the window hides it to the tray, and only Quit lets
 * it really close.
 */
using System.Text.Json;
using PelviTor.Desktop.Pos;
using PelviTor.Desktop.Receipt;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelviTor.Desktop;

/// <summary>
/// Main window: hosts the web panel in WebView2, shows the POS sync status in the
/// status strip, and keeps running in the tray so sales keep flowing.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Only ServerUrl is read here, for the setup dialog and to build server.
    /// </summary>
    readonly AppSettings settings;
    readonly bool startHidden;
    readonly bool devTools;
    /// <summary>
    /// Base address that always ends in one slash, so relative paths resolve beneath it; a base
    /// path /app becomes /app/, and launch?desktop=1 then resolves to /app/launch instead of
    /// replacing the last segment.
    /// </summary>
    readonly Uri server;

    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Covers the window while the panel loads, and carries install, error or retry messages when
    /// WebView2 cannot start.
    /// </summary>
    readonly Label webFallback = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Padding = new Padding(40),
        Text = "در حال بارگذاری پنل…",
    };
    readonly StatusStrip status = new() { SizingGrip = false, RightToLeft = RightToLeft.Yes };
    readonly ToolStripStatusLabel posLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleRight };
    readonly ToolStripButton posSettingsButton = new("تنظیمات صندوق");
    readonly ToolStripButton syncNowButton = new("ارسال الان");
    readonly ToolStripButton reloadButton = new("بارگذاری دوباره");
    readonly NotifyIcon tray = new();

    /// <summary>
    /// Null when there is no valid POS config. This decides whether closing hides to the tray,
    /// whether a hidden start stays hidden, and whether Quit asks first.
    /// </summary>
    PosSyncer? syncer;
    PrinterBridge? bridge;

    /// <summary>
    /// Both receipt menu items are shown only while a receipt bridge is running.
    /// </summary>
    readonly ToolStripMenuItem receiptsItem = new("رسیدهای خوانده\u200Cشده") { Visible = false };
    readonly ToolStripMenuItem reprintItem = new("چاپ دوباره رسیدهای چاپ\u200Cنشده") { Visible = false };

    /// <summary>
    /// Set only by Quit, so that OnFormClosing lets the close go through instead of hiding.
    /// </summary>
    bool quitting;
    bool trayHintShown;
    /// <summary>
    /// Last state seen by ShowStatus, used to detect going offline and coming back. StartPos clears
    /// it for each new syncer.
    /// </summary>
    PosState? previousPosState;
    /// <summary>
    /// Set before the first await, so overlapping calls from OnShown and ShowFromTray do not create
    /// two environments. Only the reload button clears it, and only when no CoreWebView2 exists.
    /// </summary>
    bool webStarted;
    FormWindowState restoreState = FormWindowState.Maximized;

    public MainForm(AppSettings settings, bool startHidden, bool devTools)
    {
        this.settings = settings;
        this.startHidden = startHidden;
        this.devTools = devTools;
        server = new Uri(settings.ServerUrl.TrimEnd('/') + "/");

        Text = "دپوسمارت";
        Icon = AppIcon.Load();
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = false;
        Font = Ui.Font(10f, FontStyle.Regular);
        MinimumSize = new Size(960, 640);
        Size = new Size(1320, 860);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = Ui.Canvas;

        posLabel.Text = "صندوق: هنوز راه\u200Cاندازی نشده";
        // Nulls mean no token or names are prefilled. The web message path passes them in.
        posSettingsButton.Click += (_, _) => OpenPosSetup(null, null, null);
        syncNowButton.Click += (_, _) =>
        {
            syncer?.SyncNow();
            posLabel.Text = "صندوق: در حال بررسی فروش جدید…";
        };
        // With a running browser this only navigates back to the launch page. Otherwise startup
        // failed or never ran, so the guard is cleared and startup is retried.
        reloadButton.Click += (_, _) =>
        {
            var core = web.CoreWebView2;
            if (core != null)
            {
                core.Navigate(new Uri(server, "launch?desktop=1").ToString());
                return;
            }
            webStarted = false;
            _ = InitWebAsync();
        };
        status.Items.AddRange(new ToolStripItem[] { posLabel, syncNowButton, posSettingsButton, reloadButton });

        webFallback.BackColor = Ui.Canvas;
        webFallback.ForeColor = Ui.Muted;
        webFallback.Font = Ui.Font(12f, FontStyle.Regular);

        Controls.Add(webFallback);
        Controls.Add(web);
        // The status strip is added last, so its bottom docking is laid out before the two Fill
        // controls share the rest of the window.
        Controls.Add(status);
        // The browser stays hidden behind the fallback label until a navigation completes.
        web.Visible = false;

        tray.Icon = Icon;
        tray.Text = "دپوسمارت";
        tray.Visible = true;
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Ui.Font(10f, FontStyle.Regular) };
        menu.Items.Add("باز کردن دپوسمارت", null, (_, _) => ShowFromTray());
        menu.Items.Add("تنظیمات صندوق", null, (_, _) =>
        {
            ShowFromTray();
            OpenPosSetup(null, null, null);
        });
        menu.Items.Add("ارسال فروش\u200Cها همین حالا", null, (_, _) => syncer?.SyncNow());
        receiptsItem.Click += (_, _) =>
        {
            if (bridge == null) return;
            ShowFromTray();
            using var receipts = new ReceiptsForm(bridge.HistoryFile);
            receipts.ShowDialog(this);
        };
        reprintItem.Click += (_, _) => Reprint();
        menu.Items.Add(receiptsItem);
        menu.Items.Add(reprintItem);
        menu.Items.Add("گزارش\u200Cها (لاگ)", null, (_, _) => PosLog.OpenFolder());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("خروج کامل", null, (_, _) => Quit());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => ShowFromTray();

        // Runs in the constructor so syncer is already known when SetVisibleCore first decides
        // whether to show.
        StartPos();
    }

    /// <summary>Started hidden (autostart) with a working POS → create the handle but stay in the tray.</summary>
    protected override void SetVisibleCore(bool value)
    {
        // On an autostart with a working config, the handle is created so BeginInvoke from syncer
        // and bridge events works, yet the window stays hidden. IsHandleCreated limits this to the
        // first show. Without a syncer the window opens normally so the user can set up the POS.
        if (startHidden && !IsHandleCreated && syncer != null)
        {
            CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The browser starts only once the window is first shown. A tray-only start defers it
        // until ShowFromTray.
        await InitWebAsync();
    }

    async Task InitWebAsync()
    {
        if (webStarted) return;
        webStarted = true;
        try
        {
            Directory.CreateDirectory(AppPaths.WebData);
            // Profile data lives under AppPaths.WebData, and the browser language is set to
            // Persian.
            var env = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebData,
                new CoreWebView2EnvironmentOptions { Language = "fa-IR" });
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime offers an automatic install. After a successful install the app
            // must be fully restarted before the panel can load, while receipt reading keeps
            // working in the meantime.
            if (MessageBox.Show(this,
                    "برای نمایش پنل، «Microsoft Edge WebView2» لازم است (روی ویندوز ۷ معمولاً نصب نیست).\nهمین حالا خودکار نصب شود؟ (به اینترنت نیاز دارد)",
                    "دپوسمارت", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes)
            {
                ShowFallback("در حال نصب «Microsoft Edge WebView2»…\nچند لحظه صبر کن (ممکن است پنجره\u200Cی تأیید ویندوز باز شود).");
                if (await WebView2Setup.InstallAsync())
                {
                    ShowFallback("«Microsoft Edge WebView2» نصب شد ✅\nبرای نمایش پنل، دپوسمارت را یک\u200Cبار کامل ببند (آیکون کنار ساعت ← «خروج کامل») و دوباره باز کن.\n\nتا آن موقع، خواندن رسیدهای صندوق کار می\u200Cکند.");
                    return;
                }
                ShowFallback("نصب خودکار WebView2 کامل نشد.\nاینترنت را بررسی کن و «بارگذاری دوباره» را بزن، یا از go.microsoft.com/fwlink/p/?LinkId=2124703 دستی نصب کن.\n\nخواندن رسیدهای صندوق همچنان کار می\u200Cکند.");
                return;
            }
            ShowFallback("برای نمایش پنل، «Microsoft Edge WebView2» لازم است.\n«بارگذاری دوباره» را بزن تا دوباره تلاش کند.\n\nخواندن رسیدهای صندوق همچنان کار می\u200Cکند.");
            return;
        }
        catch (Exception e)
        {
            // webStarted stays true after this failure, so ShowFromTray will not retry. The reload
            // button does, because CoreWebView2 is still null.
            PosLog.Write("WebView2 failed to start: " + e.GetType().Name + ": " + e.Message);
            ShowFallback("پنل باز نشد: " + e.Message + "\n\nخواندن رسیدهای صندوق همچنان کار می\u200Cکند.\nبرای تلاش دوباره «بارگذاری دوباره» را بزن.");
            return;
        }

        var core = web.CoreWebView2;
        // Appends the app version to the user agent, identifying the desktop client to the server.
        core.Settings.UserAgent = core.Settings.UserAgent + " PelviTorDesktop/" + AppSettings.Version;
        // DevTools and the default context menus are available only when the devTools flag was
        // passed.
        core.Settings.AreDevToolsEnabled = devTools;
        core.Settings.AreDefaultContextMenusEnabled = devTools;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = true;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.DocumentTitleChanged += (_, _) =>
            Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "دپوسمارت" : core.DocumentTitle;
        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.WebMessageReceived += OnWebMessage;
        core.NavigationCompleted += OnNavigationCompleted;
        core.DownloadStarting += (_, e) => e.Handled = false;
        // Navigation is started only after every handler is attached, so the first load is
        // filtered and reported like any other.
        core.Navigate(new Uri(server, "launch?desktop=1").ToString());
    }

    /// <summary>
    /// Compares scheme, host (ignoring case) and port, and ignores the path. Uri supplies the
    /// scheme's default port when none is written, so an explicit default port still matches.
    /// Relative or unparsable URLs give false.
    /// </summary>
    bool SameOrigin(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == server.Scheme
        && u.Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase)
        && u.Port == server.Port;

    /// <summary>Anything off our server opens in the user's browser, not inside the panel.</summary>
    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // data: and about:blank are let through along with same-origin pages. Every other URL is
        // cancelled and handed to Shell.OpenUrl.
        if (SameOrigin(e.Uri) || e.Uri.StartsWith("data:", StringComparison.Ordinal) || e.Uri == "about:blank") return;
        e.Cancel = true;
        Shell.OpenUrl(e.Uri);
    }

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening a popup window. Same-origin
        // targets load in the panel itself.
        e.Handled = true;
        if (SameOrigin(e.Uri))
        {
            web.CoreWebView2.Navigate(e.Uri);
            return;
        }
        Shell.OpenUrl(e.Uri);
    }

    void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            ShowPanel();
            return;
        }
        // A cancelled navigation, such as one stopped by OnNavigationStarting, is ignored so the
        // current page is not swapped for the offline page.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        PosLog.Write($"panel did not load ({e.WebErrorStatus}) from {server}");
        ShowPanel();
        // The offline page is given the launch URL to retry with.
        web.CoreWebView2.NavigateToString(Ui.OfflinePage(new Uri(server, "launch?desktop=1").ToString()));
    }

    void ShowPanel()
    {
        webFallback.Visible = false;
        web.Visible = true;
    }

    void ShowFallback(string message)
    {
        webFallback.Text = message;
        webFallback.Visible = true;
        web.Visible = false;
    }

    /// <summary>The panel's "connect POS" menu posts the token here to open the setup dialog.</summary>
    void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from pages not on the server are dropped before any parsing.
        if (!SameOrigin(e.Source)) return;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type)) return;
            // Only JSON objects whose type field is the POS setup tag are acted on. Malformed JSON
            // ends in the empty JsonException catch.
            if (type.GetString() != "pelvitor.pos-setup") return;

            // Returns null when the key is missing or its value is not a string.
            string? Str(string key) =>
                root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var token = Str("token");
            // The token must start with pos_ and be at most 100 characters long; anything else is
            // ignored without feedback.
            if (token == null || !token.StartsWith("pos_") || token.Length > 100) return;
            var name = Str("name");
            var branch = Str("branch");
            // BeginInvoke defers the modal setup dialog until after the WebView2 event handler has
            // returned.
            BeginInvoke(new Action(() => OpenPosSetup(token, name, branch)));
        }
        catch (JsonException) { }
    }

    void StartPos()
    {
        PosConfig? cfg = null;
        try
        {
            // A null config means no POS is set up. Any exception from loading or validating is
            // logged and treated the same way.
            cfg = PosConfig.Load(null);
            cfg?.Validate();
        }
        catch (Exception e)
        {
            PosLog.Write("POS config unreadable: " + e.Message);
            cfg = null;
        }

        // The old bridge and syncer are always torn down first, so calling StartPos again never
        // leaves two of them running.
        StopBridge();
        syncer?.Dispose();
        syncer = null;
        previousPosState = null;

        if (cfg == null)
        {
            posLabel.Text = "صندوق: هنوز راه\u200Cاندازی نشده — از «تنظیمات صندوق» یا منوی «اتصال صندوق» در پنل";
            syncNowButton.Enabled = false;
            return;
        }

        syncNowButton.Enabled = true;
        syncer = new PosSyncer(cfg);
        // Status updates are dropped while the form has no handle, because BeginInvoke needs one.
        syncer.StatusChanged += s =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(() => ShowStatus(s)));
        };
        ShowStatus(syncer.Status);
        // The bridge is created after the syncer because it writes into syncer.ReceiptsDir, and it
        // starts before the syncer does.
        if (cfg.Source.Type == "printer") StartBridge(cfg);
        syncer.Start();
    }

    void StartBridge(PosConfig cfg)
    {
        try
        {
            bridge = new PrinterBridge(cfg.Source, syncer!.ReceiptsDir, null);
            bridge.ReceiptHandled += e =>
            {
                PosLog.Write($"receipt: {e.Status} · printed={e.Printed}");
                // Only receipts that have at least one item trigger an immediate sync.
                if (e.Receipt?.Items is { Count: > 0 }) syncer?.SyncNow();
            };
            bridge.PrintFailed += msg =>
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    reprintItem.Visible = true;
                    tray.ShowBalloonTip(10000, "دپوسمارت · چاپگر رسید", msg, ToolTipIcon.Error);
                }));
            };
            bridge.Start();
            receiptsItem.Visible = true;
            // Shows the reprint item at once if unprinted receipts remain from earlier.
            reprintItem.Visible = bridge.UnprintedCount > 0;
        }
        catch (Exception e)
        {
            PosLog.Write("receipt bridge failed to start: " + e.Message);
            // Disposes a half-started bridge while the syncer keeps running. The next ShowStatus
            // overwrites this red label text.
            bridge?.Dispose();
            bridge = null;
            var msg = "خواندن رسیدها شروع نشد و ممکن است رسیدها چاپ نشوند! دپوسمارت را کامل ببند و دوباره باز کن. " + e.Message;
            posLabel.Text = msg;
            posLabel.ForeColor = Ui.Danger;
            tray.ShowBalloonTip(10000, "دپوسمارت · چاپگر رسید", msg, ToolTipIcon.Error);
        }
    }

    void StopBridge()
    {
        bridge?.Dispose();
        bridge = null;
        receiptsItem.Visible = reprintItem.Visible = false;
    }

    void Reprint()
    {
        if (bridge == null) return;
        // done depends on the remaining backlog, not on the count returned. If 3 were pending and
        // all print, the balloon reports 3 printed. If one is still left, it shows the printer
        // warning whatever the count.
        var printed = bridge.ReprintFailed();
        reprintItem.Visible = bridge.UnprintedCount > 0;
        var done = bridge.UnprintedCount == 0;
        tray.ShowBalloonTip(5000, "دپوسمارت · چاپگر رسید",
            done ? Ui.Fa(printed) + " رسید چاپ شد." : "چاپگر هنوز جواب نمی\u200Cدهد. روشن و وصل بودنش را بررسی کن.",
            done ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    void ShowStatus(PosStatus s)
    {
        // A null previous state is compared as the enum's default value. Offline→Ok sets cameBack,
        // but Offline→Waiting→Ok does not, because Waiting replaces the stored state.
        var wasOffline = previousPosState.GetValueOrDefault() == PosState.Offline;
        var wentOffline = s.State == PosState.Offline && !wasOffline;
        var cameBack = wasOffline && s.State == PosState.Ok;
        previousPosState = s.State;

        var branch = syncer?.Config?.Branch ?? "";
        // The time of the last send is shown as hours and minutes only.
        var last = s.LastSent is DateTime sent ? $" · آخرین ارسال {sent:HH:mm}" : "";
        var today = s.SentToday > 0 ? " · امروز " + Ui.Fa(s.SentToday) + " قلم" : "";
        posLabel.Text = $"صندوق {branch}: {s.Message}{last}{today}";
        posLabel.ForeColor = s.State switch
        {
            PosState.Ok => Ui.Ok,
            PosState.Offline or PosState.Waiting => Ui.Warn,
            PosState.Error => Ui.Danger,
            _ => SystemColors.ControlText,
        };

        // NotifyIcon.Text is limited to 63 characters.
        var tip = "دپوسمارت — " + s.Message;
        tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;

        if (wentOffline)
            tray.ShowBalloonTip(8000, "دپوسمارت · اتصال قطع شد",
                "فروش\u200Cهای صندوق روی این کامپیوتر می\u200Cمانند و پس از اتصال خودکار ارسال می\u200Cشوند. ثبت سفارش آنلاین فعلاً در دسترس نیست.",
                ToolTipIcon.Warning);
        if (cameBack)
            tray.ShowBalloonTip(5000, "دپوسمارت · اتصال برقرار شد", "ارسال فروش\u200Cهای ذخیره\u200Cشده از سر گرفته شد.", ToolTipIcon.Info);
        // Every Error status shows this balloon again while the window is hidden.
        if (s.State == PosState.Error && !Visible)
            tray.ShowBalloonTip(5000, "دپوسمارت · صندوق", s.Message, ToolTipIcon.Warning);
    }

    void OpenPosSetup(string? token, string? name, string? branch)
    {
        ShowFromTray();
        // StartPos runs whether or not the dialog was saved, so cancelling restarts the previous
        // config and restores the bridge stopped here.
        StopBridge();
        PosConfig? existing = null;
        try { existing = PosConfig.Load(null); }
        catch (Exception) { }   // unreadable: set up afresh, as StartPos treats it
        using var dialog = new PosSetupForm(settings.ServerUrl, existing, token, name, branch);
        var saved = dialog.ShowDialog(this) == DialogResult.OK;
        StartPos();
        // A saved config reloads the panel. The null check covers a browser that never started.
        if (saved) web.CoreWebView2?.Reload();
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = restoreState;
        Activate();
        // Also starts the browser when the app began hidden, or does nothing when it has already
        // started.
        _ = InitWebAsync();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Remembers the last non-minimized state, so a restore from the tray returns to maximized
        // or normal.
        if (WindowState != FormWindowState.Minimized) restoreState = WindowState;
    }

    /// <summary>Closing the window only hides it while the POS is syncing; "خروج کامل" really quits.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Windows shutdown, task-manager closes and other close reasons bypass the tray and close
        // normally.
        var toTray = !quitting && e.CloseReason is CloseReason.None or CloseReason.UserClosing;
        if (toTray && syncer != null)
        {
            e.Cancel = true;
            Hide();
            // The tray hint is shown at most once per run.
            if (!trayHintShown)
            {
                tray.ShowBalloonTip(4000, "دپوسمارت در پس\u200Cزمینه است",
                    "فروش\u200Cهای صندوق همچنان خودکار فرستاده می\u200Cشوند. برای خروج کامل از آیکون کنار ساعت استفاده کن.",
                    ToolTipIcon.Info);
                trayHintShown = true;
            }
            return;
        }
        base.OnFormClosing(e);
    }

    void Quit()
    {
        // Asks first only while a syncer runs, with No as the default button.
        if (syncer != null && MessageBox.Show(this,
                "با خروج کامل، فروش\u200Cهای صندوق تا اجرای دوباره برنامه فرستاده نمی\u200Cشوند (گم نمی\u200Cشوند). خارج شوم؟",
                "دپوسمارت", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
            return;
        quitting = true;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopBridge();
            syncer?.Dispose();
            syncer = null;
            // The tray icon is hidden before it is disposed.
            tray.Visible = false;
            tray.Dispose();
            web.Dispose();
        }
        base.Dispose(disposing);
    }
}
