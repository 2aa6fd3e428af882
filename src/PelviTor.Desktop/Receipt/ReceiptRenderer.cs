using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// Renders receipt lines to a 1-bit raster with GDI+ (right-to-left text) and turns
/// it into ESC/POS commands for thermal printers.
///
/// Each line is split on runs of three or more whitespace characters: the first part
/// goes to the line's start, the last to its end, and any parts between are centred.
/// A line without such a run is drawn as it is.
/// </summary>
public static class ReceiptRenderer
{
    // Print head width in dots; one dot per pixel.
    public const int Width = 576;

    public static MonoImage Draw(IReadOnlyList<string> lines, float fontSize = 22, string font = "Tahoma")
    {
        // Each line gets 40 px, plus 10 px above and below. An empty list still gives 40 rows.
        int height = Math.Max(40, lines.Count * 40 + 20);
        using var bmp = new Bitmap(Width, height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            // Glyphs drawn without grey anti-aliasing threshold cleanly below.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            using var f = new Font(font, fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
            using var left = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = StringAlignment.Near };
            using var center = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = StringAlignment.Center };
            using var right = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = StringAlignment.Far };
            for (int i = 0; i < lines.Count; i++)
            {
                // Trimming stops leading or trailing whitespace from making empty first or last
                // parts.
                var parts = Regex.Split(lines[i].Trim(), @"\s{3,}");
                var rect = new RectangleF(8, 10 + i * 40, Width - 16, 40);
                if (parts.Length == 1)
                {
                    // A single-part line draws the untrimmed text.
                    g.DrawString(lines[i], f, Brushes.Black, rect, left);
                }
                else
                {
                    g.DrawString(parts[0], f, Brushes.Black, rect, left);
                    g.DrawString(parts[^1], f, Brushes.Black, rect, right);
                    for (int p = 1; p < parts.Length - 1; p++)
                    {
                        // Middle parts sit at 25% to 75% of the width, each in a box 20% wide.
                        // With 3 parts, part 1 starts at 8 + 560 × 0.4167 ≈ 241 and is 112 wide.
                        g.DrawString(parts[p], f, Brushes.Black,
                            new RectangleF(rect.X + rect.Width * (0.25f + 0.5f * p / parts.Length), rect.Y, rect.Width * 0.2f, rect.Height),
                            center);
                    }
                }
            }
        }
        var img = new MonoImage(Width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                if (bmp.GetPixel(x, y).GetBrightness() < 0.5f) img[x, y] = true;
            }
        }
        return img;
    }

    // The raster goes out as GS v 0 strips of at most `strip` rows, followed by a feed and a partial cut.
    public static byte[] ToEscPos(MonoImage img, int strip = 128)
    {
        var data = new List<byte> { 0x1B, (byte)'@' };  // ESC @ : reset
        int bytesPerRow = (img.Width + 7) / 8;
        for (int y0 = 0; y0 < img.Height; y0 += strip)
        {
            // The last strip takes the remaining rows, so a height of 220 becomes 128 then 92.
            int h = Math.Min(strip, img.Height - y0);
            // Width in bytes and height in rows go low byte first.
            data.AddRange(new byte[] { 0x1D, (byte)'v', 0x30, 0x00,   // GS v 0 : normal density
                (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8), (byte)(h & 0xFF), (byte)(h >> 8) });
            for (int y = y0; y < y0 + h; y++)
            {
                for (int bx = 0; bx < bytesPerRow; bx++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = bx * 8 + bit;
                        // The leftmost pixel goes in the high bit. Bits past the image width stay
                        // 0; at 576 a row is exactly 72 bytes.
                        if (x < img.Width && img[x, y]) b |= (byte)(0x80 >> bit);
                    }
                    data.Add(b);
                }
            }
        }
        data.AddRange(new byte[] { 0x1B, (byte)'d', 4, 0x1D, (byte)'V', 0x42, 0x00 });  // feed + partial cut
        return data.ToArray();
    }

    /// <summary>
    /// ESC/POS *text*, for printers with a built-in code page for the text: ESC t selects
    /// the printer's table for the code page (50 for 1256, 37 for 864, 32 for 720),
    /// ESC a 2 right-aligns each line, LF prints, GS V cuts.
    /// </summary>
    public static byte[] ToEscPosText(IReadOnlyList<string> lines, int codePage = 1256)
    {
        // Without this provider, GetEncoding throws for code pages like 1256.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var enc = codePage == 65001 ? (Encoding)new UTF8Encoding(false) : Encoding.GetEncoding(codePage);
        // Every code page other than 864 and 720, UTF-8 included, selects table 50.
        var data = new List<byte> { 0x1B, (byte)'@', 0x1B, (byte)'t', (byte)(codePage switch { 864 => 37, 720 => 32, _ => 50 }) };
        foreach (var l in lines)
        {
            data.AddRange(new byte[] { 0x1B, (byte)'a', 2 });  // right aligned
            data.AddRange(enc.GetBytes(l));
            data.Add((byte)'\n');
        }
        data.AddRange(new byte[] { 0x1D, (byte)'V', 0x42, 0x00 });  // partial cut
        return data.ToArray();
    }

    public static List<string> SampleReceipt(IReadOnlyList<string> menu)
    {
        // Up to two real menu names, so the test slip shows the cafe's own text.
        var names = new List<string>();
        foreach (var m in menu)
        {
            names.Add(m);
            if (names.Count == 2) break;
        }
        if (names.Count == 0) names.Add("اسپرسو");
        var lines = new List<string>
        {
            "کافه — رسید آزمایشی valnenex",
            $"شماره فیش: {DateTime.Now:HHmmss}",
            "----------------------------",
        };
        // Three spaces make the renderer split name, quantity and price into columns.
        foreach (var m in names) lines.Add($"{m}   1   100,000");
        lines.Add("----------------------------");
        // Each name costs 100,000, so two names total 200,000.
        lines.Add($"جمع کل: {names.Count * 100000:N0}");
        return lines;
    }
}
