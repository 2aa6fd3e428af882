namespace PelviTor.Desktop.Core;

/// <summary>The shared look: fonts, colours, Persian digits and the offline page of the panel.</summary>
public static class Ui
{
    public static readonly Color Canvas = Color.FromArgb(247, 248, 250);
    public static readonly Color Muted = Color.FromArgb(107, 114, 128);
    public static readonly Color Navy = Color.FromArgb(30, 41, 89);
    public static readonly Color Ok = Color.FromArgb(21, 128, 61);
    public static readonly Color Warn = Color.FromArgb(180, 83, 9);
    public static readonly Color Danger = Color.FromArgb(185, 28, 28);

    /// <summary>
    /// Every call builds a new Font that the caller owns; nothing here caches or disposes it.
    /// </summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Tahoma", size, style);

    /// <summary>A number in Persian digits, a fraction after the Persian decimal mark.</summary>
    public static string Fa(decimal number) =>
        new(number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Select(c => c is >= '0' and <= '9' ? (char)('۰' + c - '0') : c == '.' ? '٫' : c).ToArray());

    /// <summary>
    /// The retry link points back at the given url, HTML-encoded because it sits inside an
    /// attribute value.
    /// </summary>
    public static string OfflinePage(string url) =>
        "<!doctype html><html dir=\"rtl\" lang=\"fa\"><head><meta charset=\"utf-8\"><title>دپوسمارت</title></head>" +
        "<body style=\"font-family:Tahoma;text-align:center;padding-top:120px;color:#374151;background:#f7f8fa\">" +
        "<h2>پنل در دسترس نیست</h2><p>اینترنت این کامپیوتر را بررسی کن. فروش‌های صندوق روی این کامپیوتر می‌مانند و بعداً فرستاده می‌شوند.</p>" +
        "<p><a href=\"" + System.Net.WebUtility.HtmlEncode(url) + "\">تلاش دوباره</a></p></body></html>";
}

/// <summary>The app's icon: a blank placeholder until the product's own icon is added.</summary>
public static class AppIcon
{
    /// <summary>
    /// A clone, so a form or tray icon that disposes its Icon leaves the shared system icon
    /// untouched.
    /// </summary>
    public static Icon Load() => (Icon)SystemIcons.Application.Clone();
}
