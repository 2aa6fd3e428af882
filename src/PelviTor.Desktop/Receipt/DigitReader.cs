/*
 * Recognizes a short row of printed digits in a monochrome image by matching it against templates
 * rendered from installed fonts. Read splits the region into runs of inked columns and settles a
 * text band, either from the caller's band or from the tallest runs. It then asks Templates for
 * glyphs scaled to that band height. Each run and each template is sampled into a 16×16
 * ink-coverage grid, and the template with the least mean squared distance is chosen. Templates
 * are cached per height under a lock, and Extended Arabic-Indic digits and the Arabic thousands
 * separator are returned as ASCII.
 */
namespace PelviTor.Desktop.Receipt;

using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

/// <summary>Reads printed digits from a monochrome image by comparing each glyph
/// with templates drawn from the installed fonts.</summary>
public static class DigitReader
{
    /// <summary>
    /// Side of the sampling grid, so every glyph becomes 256 coverage values between 0 and 1.
    /// </summary>
    private const int G = 16;
    private sealed record Glyph(char Ch, float[] Grid);
    private static readonly string[] Preferred =
    {
        "Tahoma", "Arial", "Segoe UI", "Times New Roman", "Microsoft Sans Serif",
        "Calibri", "Courier New", "B Nazanin", "B Yekan", "B Titr", "B Mitra",
        "B Zar", "B Lotus", "B Koodak", "B Traffic", "B Roya", "B Homa",
        "B Compset", "IRANSans", "IRANSansWeb", "IRANSansX", "IRANYekan",
        "Vazir", "Vazirmatn", "Sahel", "Shabnam", "Samim", "Tanha", "Yekan",
        "Gandom",
    };
    /// <summary>
    /// Filled on the first call to Fonts and reused afterwards; Fonts is only called from Templates
    /// while the Cache lock is held.
    /// </summary>
    private static List<string>? fonts;

    private static List<string> Fonts()
    {
        // Installed Preferred names come first, in Preferred order, because the set lookup ignores
        // case. Other installed families matching the pattern follow in ordinal order until 30
        // names in total, so many installed preferred fonts leave little room for the rest.
        if (fonts is not null) return fonts;
        using var installed = new InstalledFontCollection();
        var set = installed.Families.Select(f => f.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var all = Preferred.Where(set.Contains).ToList();
        foreach (var n in set.OrderBy(n => n, StringComparer.Ordinal))
        {
            if (all.Count >= 30) break;
            if (all.Contains(n, StringComparer.OrdinalIgnoreCase)) continue;
            if (System.Text.RegularExpressions.Regex.IsMatch(n,
                @"^B |IRAN|Vazir|Yekan|Nazanin|Sahel|Shabnam|Samim|Mitra|Titr|Lotus|Koodak|Traffic|Homa|Roya|Zar\b|Parastoo|Gandom",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) all.Add(n);
        }
        // Keeps the list non-empty even when nothing matched.
        if (all.Count == 0) all.Add("Tahoma");
        return fonts = all;
    }

    private static readonly Dictionary<int, List<Glyph>> Cache = new();

    /// <summary>
    /// Builds templates for a glyph band height h in pixels, for every font in two scripts; the
    /// list is computed once per h and later calls return the cached list.
    /// </summary>
    private static List<Glyph> Templates(int h)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(h, out var t)) return t;
            t = new();
            foreach (var name in Fonts())
            foreach (var fa in new[] { true, false })
            {
                // Zero is left out of the probe, so the band spans only digits 1 to 9.
                var probe = fa ? "۱۲۳۴۵۶۷۸۹" : "123456789";
                // Fonts whose probe draws nothing, or less than 10 px of ink at 100 px, are
                // skipped.
                var band0 = Band(name, 100f, probe);
                if (band0 is null || band0.Value.Bottom - band0.Value.Top < 10)
                    continue;
                // Scales linearly so the probe band becomes h tall; for example, a 72 px band at
                // 100 px with h = 24 gives size ≈ 33.3. The band is measured again at that size
                // because hinting does not scale exactly.
                var size = 100f * h / (band0.Value.Bottom - band0.Value.Top);
                var band = Band(name, size, probe);
                if (band is null) continue;
                var glyphs = fa ? "۰۱۲۳۴۵۶۷۸۹٬/:×" : "0123456789,/:×x";
                for (var gi = 0; gi < glyphs.Length; gi++)
                {
                    var ch = glyphs[gi];
                    var img = Draw(name, size, ch.ToString(), out _);
                    if (img.IsBlank) continue;
                    var (gx1, gx2) = InkColumns(img);
                    // Glyphs are placed against the font's digit band rather than their own ink,
                    // so a low comma or a mid-height colon keeps its vertical position in the
                    // grid.
                    t.Add(new Glyph(ch, GridOf(img, gx1, gx2, band.Value.Top,
                        band.Value.Bottom - band.Value.Top)));
                }
            }
            Cache[h] = t;
            return t;
        }
    }

    /// <summary>
    /// Union of ink rows over all the given characters, with Top inclusive and Bottom exclusive;
    /// null when none of them draws any ink.
    /// </summary>
    private static (int Top, int Bottom)? Band(string font, float size, string digits)
    {
        var top = int.MaxValue;
        var bot = int.MinValue;
        foreach (var ch in digits)
        {
            var img = Draw(font, size, ch.ToString(), out _);
            for (var y = 0; y < img.Height; y++)
            for (var x = 0; x < img.Width; x++)
                if (img[x, y])
                {
                    top = Math.Min(top, y);
                    bot = Math.Max(bot, y + 1);
                }
        }
        return top == int.MaxValue ? null : (top, bot);
    }

    private static MonoImage Draw(string font, float size, string text, out int width)
    {
        // The canvas is 1.6×size+8 by 1.8×size+8 with text drawn at (4,4); at size 100 that is
        // 168×188.
        width = (int)(size * 1.6) + 8;
        var height = (int)(size * 1.8) + 8;
        using var bmp = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bmp))
        {
            graphics.Clear(Color.White);
            // Single-bit grid-fit rendering keeps pixels black or white with no antialiasing
            // greys.
            graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            using var fontObject = new Font(font, size, FontStyle.Regular, GraphicsUnit.Pixel);
            graphics.DrawString(text, fontObject, Brushes.Black, 4, 4);
        }
        var image = new MonoImage(width, height);
        var data = bmp.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            var raw = new byte[data.Stride * height];
            Marshal.Copy(data.Scan0, raw, 0, raw.Length);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    // Rows are addressed through Stride, which can exceed width×4; a pixel counts
                    // as ink when its three colour bytes sum below 384, a mean under 128.
                    var i = y * data.Stride + x * 4;
                    if (raw[i] + raw[i + 1] + raw[i + 2] < 384) image[x, y] = true;
                }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return image;
    }

    /// <summary>Min inclusive and max exclusive foreground x.</summary>
    private static (int, int) InkColumns(MonoImage img)
    {
        // A blank image yields (int.MaxValue, -1); Templates skips blank glyphs before calling
        // this.
        var min = int.MaxValue;
        var max = -1;
        for (var y = 0; y < img.Height; y++)
        {
            for (var x = 0; x < img.Width; x++)
            {
                if (!img[x, y])
                {
                    continue;
                }
                min = Math.Min(min, x);
                max = Math.Max(max, x + 1);
            }
        }
        return (min, max);
    }

    /// <summary>Samples a square of side <paramref name="h"/> centred on the glyph
    /// into a G×G grid of ink coverage.</summary>
    private static float[] GridOf(MonoImage img, int x1, int x2,
        int top, int h, int y1 = int.MinValue, int y2 = int.MaxValue)
    {
        var grid = new float[G * G];
        // The square is centred horizontally on the columns, so a narrow glyph such as a 1 gets
        // blank margins on both sides.
        var left = (x1 + x2) / 2f - h / 2f;

        for (var y = 0; y < G; y++)
        {
            for (var x = 0; x < G; x++)
            {
                var count = 0;
                for (var ky = 0; ky < 3; ky++)
                {
                    for (var kx = 0; kx < 3; kx++)
                    {
                        // Each cell takes 3×3 samples at sub-cell centres; with h = 32, each cell
                        // covers 2×2 px.
                        var px = (int)Math.Floor(left + (x + (kx + 0.5f) / 3f) * h / G);
                        var py = (int)Math.Floor(top + (y + (ky + 0.5f) / 3f) * h / G);
                        // Ink outside [x1, x2) is ignored, so neighbouring glyphs never leak in;
                        // y1 and y2 clip rows as well.
                        if (px >= x1 && px < x2 && py >= Math.Max(0, y1) && py < Math.Min(img.Height, y2)
                            && px >= 0 && px < img.Width && img[px, py])
                        {
                            count++;
                        }
                    }
                }
                grid[y * G + x] = count / 9f;
            }
        }
        return grid;
    }

    private static float Distance(float[] a, float[] b)
    {
        var s = 0f;
        for (var i = 0; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            s += d * d;
        }
        // Mean squared difference per cell, between 0 and 1; both grids must have the same length.
        return s / a.Length;
    }

    /// <summary>Reads a row of glyphs as text.
    /// Null when a glyph does not match or no digit is found.</summary>
    public static (string text, int top, int height, float error)? Read(
        MonoImage img, int x1, int y1, int x2, int y2, (int Top, int Height)? band = null)
    {
        // Pads the box by one pixel on each side and clamps it to the image.
        x1 = Math.Max(0, x1 - 1);
        y1 = Math.Max(0, y1 - 1);
        x2 = Math.Min(img.Width, x2 + 1);
        y2 = Math.Min(img.Height, y2 + 1);
        if (x2 - x1 < 2 || y2 - y1 < 4) return null;
        var cols = new List<(int X1, int X2, int Top, int Bottom)>();
        var run = -1;
        // The loop reaches x2, where ink is forced false, so a run touching the right edge is
        // still closed.
        for (var x = x1; x <= x2; x++)
        {
            var ink = false;
            if (x < x2) for (var y = y1; y < y2 && !ink; y++) ink = img[x, y];
            if (ink && run < 0) run = x;
            if (!ink && run >= 0)
            {
                var t = int.MaxValue;
                var e = -1;
                for (var y = y1; y < y2; y++)
                for (var xx = run; xx < x; xx++)
                    if (img[xx, y])
                    {
                        t = Math.Min(t, y);
                        e = Math.Max(e, y + 1);
                    }
                cols.Add((run, x, t, e));
                run = -1;
            }
        }
        // More than 14 runs is rejected as not a digit row.
        if (cols.Count == 0 || cols.Count > 14) return null;
        int tallest = cols.Max(g => g.Bottom - g.Top);
        int top;
        int height;
        // When only short marks such as commas are present, under 60% of the caller's band, the
        // caller's band is used instead.
        if (band is { } b && tallest < b.Height * 0.6)
        {
            (top, height) = b;
        }
        else
        {
            if (tallest < 6) return null;
            var full = cols.Where(g => g.Bottom - g.Top >= tallest * 0.6).ToList();
            // Rejects runs of uneven height; with a tallest run of 20, a run of 13 counts as full,
            // but 13×1.3 = 16.9 < 20 rejects the row.
            if (full.Min(g => g.Bottom - g.Top) * 1.3 < tallest) return null;
            top = full.Min(g => g.Top);
            height = full.Max(g => g.Bottom) - top;
        }
        if (height < 6) return null;
        // A run wider than 1.3 band heights is taken as touching glyphs and rejected.
        if (cols.Any(g => g.X2 - g.X1 > height * 1.3))
            return null;
        var templates = Templates(height);
        if (templates.Count == 0) return null;
        var output = new System.Text.StringBuilder();
        var worst = 0f;
        // Descending then reversed gives ascending X1, so glyphs are read left to right.
        foreach (var c in cols.OrderByDescending(g => g.X1).Reverse())
        {
            // The vertical clip covers both the padded box and the band.
            var ty = Math.Min(y1, top);
            var tb = Math.Max(y2, top + height);
            var grid = GridOf(img, c.X1, c.X2, top, height, ty, tb);
            var hit = templates.MinBy(t => Distance(grid, t.Grid));
            var gd = Distance(grid, hit!.Grid);
            // A single glyph above 0.09 distance rejects the whole row; error reports the worst
            // accepted distance.
            if (gd > 0.09) return null;
            worst = Math.Max(worst, gd);
            // Extended Arabic-Indic digits map by offset, for example ۷ to 7.
            output.Append(hit.Ch switch { >= '۰' and <= '۹' => (char)('0' + (hit.Ch - '۰')), '٬' => ',', _ => hit.Ch });
        }
        // Leading and trailing commas are dropped, and text with no ASCII digit gives null.
        var text = output.ToString().Trim(',');
        return text.All(c => c is < '0' or > '9') ? null : (text, top, height, worst);
    }
}
