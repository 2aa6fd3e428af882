namespace PelviTor.Desktop.Core;

/// <summary>The log the cafe can send to support: one timed line per event, in %LOCALAPPDATA%\PelviTor\logs.</summary>
public static class PosLog
{
    private static readonly object Gate = new();

    public static string Folder => Path.Combine(AppPaths.Root, "logs");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"pos-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
    }

    public static void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        Shell.OpenUrl(Folder);
    }
}
