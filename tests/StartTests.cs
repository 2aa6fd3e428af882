/*
 * Tests the desktop app's start-up and its time-stamped log against a test server from Fixture.
 * MainForm takes its server address from the PELVITOR_SERVER environment variable. Its status
 * strip text depends on whether a pos.json exists and can be read, and startHidden keeps the
 * window in the tray.
 */
namespace PelviTor.Desktop.Tests;

public class StartTests : Fixture
{
    /// <summary>
    /// Reads the first item of the form's only status strip; Single throws if the form has no strip
    /// or more than one.
    /// </summary>
    static string PosStatusText(Form form) => form.Controls.OfType<StatusStrip>().Single().Items[0].Text;

    [Fact]
    public void Main_window_points_at_the_set_server_and_shows_the_pos_state_or_stays_in_the_tray()
    {
        StartServer();
        // Set before AppSettings.Load so the loaded settings carry the test server's address.
        Environment.SetEnvironmentVariable("PELVITOR_SERVER", ServerUrl);
        var settings = AppSettings.Load();
        Assert.Equal(ServerUrl, settings.ServerUrl);

        using (var form = new MainForm(settings, startHidden: false, devTools: false))
            Assert.Contains("هنوز راه\u200Cاندازی نشده", PosStatusText(form));

        new PosConfig
        {
            ServerUrl = settings.ServerUrl, Token = Token, Branch = "شعبه مرکزی",
            Source = new PosSource { Type = "csv-folder", Folder = Dir },
        }.Save(AppPaths.PosConfigFile);
        // Built only after pos.json is saved, so this form's status starts with the saved branch
        // name.
        using (var form = new MainForm(settings, startHidden: true, devTools: false))
        {
            Assert.StartsWith("صندوق شعبه مرکزی:", PosStatusText(form));
            form.Show();
            // With startHidden true, even an explicit Show leaves the window invisible.
            Assert.False(form.Visible);
        }

        // A pos.json cut short still opens «تنظیمات صندوق», empty, to set it up again.
        File.WriteAllText(AppPaths.PosConfigFile, "{ \"tokenProtected\": \"AQAAAN");
        using (var form = new MainForm(settings, startHidden: false, devTools: false))
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            PosSetupForm? opened = null;
            // The timer ticks while the click is still running, keeps the first PosSetupForm it
            // finds and closes it, so opened is set only if the setup form appeared before
            // PerformClick returned.
            timer.Tick += (_, _) => { opened ??= Application.OpenForms.OfType<PosSetupForm>().FirstOrDefault(); opened?.Close(); };
            timer.Start();
            form.Controls.OfType<StatusStrip>().Single().Items.OfType<ToolStripButton>().Single(b => b.Text == "تنظیمات صندوق").PerformClick();
            Assert.NotNull(opened);
        }
    }

    [Fact]
    public void Log_lines_are_written_with_their_time()
    {
        PosLog.Write("receipt: 2 items");
        // Single also asserts that the log folder holds exactly one file.
        var log = Directory.GetFiles(PosLog.Folder).Single();
        Assert.Matches(@"^\d\d:\d\d:\d\d receipt: 2 items", File.ReadAllText(log));
    }
}
