using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;

namespace PelviTor.Desktop.Core;

public static class Shell
{
    /// <summary>Opens a web address or a folder with what Windows has for it (the browser, Explorer).</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { PosLog.Write("could not open " + url + ": " + e.Message); }
    }
}

public static class Diag
{
    /// <summary>One line about this computer for the X-PelviTor-Diag header, so support can tell installs apart.</summary>
    public static string Line() =>
        $"os={Environment.OSVersion.VersionString}; x64={Environment.Is64BitProcess}; clr={Environment.Version}; " +
        $"culture={System.Globalization.CultureInfo.CurrentCulture.Name}";
}

/// <summary>The HKCU Run entry that starts the app hidden in the tray when Windows starts.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "PelviTor";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(Name, $"\"{Application.ExecutablePath}\" --hidden");
            else key.DeleteValue(Name, false);
        }
    }
}

/// <summary>Installs the Evergreen WebView2 runtime through Microsoft's bootstrapper.</summary>
public static class WebView2Setup
{
    private const string Bootstrapper = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static async Task<bool> InstallAsync()
    {
        var file = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                File.WriteAllBytes(file, await http.GetByteArrayAsync(Bootstrapper));
            using var setup = Process.Start(new ProcessStartInfo(file, "/silent /install") { UseShellExecute = true })!;
            await Task.Run(setup.WaitForExit);
            return setup.ExitCode == 0;
        }
        catch (Exception e)
        {
            PosLog.Write("WebView2 install failed: " + e.Message);
            return false;
        }
    }
}
