using PelviTor.Desktop.Pos;

namespace PelviTor.Desktop.Core;

/// <summary>The app's own settings: which PelviTor server the panel and the POS talk to.</summary>
public sealed class AppSettings
{
    public static readonly string Version = typeof(AppSettings).Assembly.GetName().Version!.ToString(3);

    /// <summary>PELVITOR_SERVER points the app at another server (a test or staging one).</summary>
    public string ServerUrl { get; set; } = new PosConfig().ServerUrl;

    public static AppSettings Load()
    {
        var settings = new AppSettings();
        if (Environment.GetEnvironmentVariable("PELVITOR_SERVER") is { Length: > 0 } url) settings.ServerUrl = url;
        return settings;
    }
}

/// <summary>Where the app keeps its files: %LOCALAPPDATA%\PelviTor.</summary>
public static class AppPaths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelviTor");
    public static string WebData => Path.Combine(Root, "WebView2");
    public static string PosConfigFile => Path.Combine(Root, "pos.json");
}
