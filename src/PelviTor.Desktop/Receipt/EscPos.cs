/*
 * Decodes an ESC/POS byte stream into text lines and monochrome images. Printable bytes build the
 * current line, and line feeds, form feeds, ESC d, ESC J and cuts end it. Bit-image data from ESC
 * * and raster data from GS v 0, GS ( L and GS 8 L are appended to growing images, so consecutive
 * chunks of the same width stack into one picture. Such an image is closed by a text byte, a width
 * change, a cut or the end of input. Other recognised commands are skipped by their parameter
 * length, and the local functions share the position p and the pending line and images.
 */
namespace PelviTor.Desktop.Receipt;

/// <summary>Text lines and images decoded from an ESC/POS print job.</summary>
public sealed class PrintedReceipt
{
    /// <summary>Raw bytes of each text line.</summary>
    public List<byte[]> TextLines { get; } = new();

    /// <summary>Monochrome images in print order.</summary>
    public List<MonoImage> Images { get; } = new();
    /// <summary>
    /// Last ESC t parameter seen, or null when the job never selects a code table.
    /// </summary>
    public int? CodeTable { get; set; }
}

/// <summary>Decodes the commands of an ESC/POS print job into text lines and images.</summary>
public static class EscPos
{
    public static PrintedReceipt Decode(byte[] d)
    {
        var r = new PrintedReceipt();
        var line = new List<byte>();
        MonoImage? band = null;   // ESC * image being built
        MonoImage? raster = null; // Raster (GS v 0)
        void endLine()
        {
            if (line.Count > 0)
                r.TextLines.Add(line.ToArray());
            line.Clear();
        }
        void endImages()
        {
            if (band is not null && !band.IsBlank) r.Images.Add(band);
            if (raster is not null && !raster.IsBlank) r.Images.Add(raster);
            band = raster = null;
        }
        // Reads past the end return 0, so truncated parameters read as zero instead of throwing;
        // U16 is little-endian.
        int U8(int i) => i < d.Length ? d[i] : 0;
        int U16(int i) => U8(i) | U8(i + 1) << 8;

        var p = 0;
        while (p < d.Length)
        {
            var b = d[p];
            switch (b)
            {
                case 0x0A: endLine(); p++; break;
                case 0x0D: p++; break;
                case 0x09: line.Add(0x20); p++; break;
                case 0x0C: endLine(); p++; break;      // برگ‌زدن
                // Skips DLE commands: 5 bytes when the next byte is 0x14, otherwise 3.
                case 0x10: p += U8(p + 1) == 0x14 ? 5 : 3; break;
                case 0x1B: p = TextCommands(); break;
                case 0x1D: p = ImageCommands(); break;
                case 0x1C: p = KanjiCommands(); break;
                default:
                    if (b >= 0x20)
                    {
                        // Text arriving after image data closes the pending images, so a later
                        // image starts fresh.
                        if (band is not null || raster is not null) endImages();
                        line.Add(b);
                    }
                    p++;
                    break;
            }
        }
        // Flushes the last unterminated line and any pending images.
        endLine();
        endImages();
        return r;

        // ESC commands
        int TextCommands()
        {
            var cmd = U8(p + 1);
            switch (cmd)
            {
                case 0x40: return p + 2; // Reset
                case 0x74: r.CodeTable = U8(p + 2); return p + 3; // code table
                case 0x4A: // ESC J feed dots
                // Both feed commands take one parameter and end the line; an empty line is not
                // recorded.
                case 0x64: endLine(); return p + 3; // ESC d feed lines
                case 0x20 or 0x21 or 0x25 or 0x2D or 0x33 or 0x3D or 0x3F or 0x45 or 0x47 or 0x4C or 0x4D or 0x52 or 0x53 or 0x54 or 0x55 or 0x56 or 0x57 or 0x61 or 0x63 or 0x72 or 0x7B:
                    // Most of these take one parameter byte; ESC L and ESC S take none, and ESC W
                    // takes eight.
                    return cmd is 0x4C or 0x53 ? p + 2 : cmd == 0x57 ? p + 10 : p + 3;
                case 0x32: return p + 2;
                case 0x24 or 0x5C: return p + 4;
                case 0x70: return p + 5;
                case 0x26: // ESC &: user-defined characters
                    // ESC & y c1 c2: for each character, one width byte x follows, then y×x data
                    // bytes.
                    int bytesHigh = U8(p + 2), first = U8(p + 3), last = U8(p + 4), n = p + 5;
                    for (var c = first; c <= last && n < d.Length; c++)
                        n += 1 + bytesHigh * U8(n);
                    return n;
                case 0x2A: // ESC *: bit image, column by column
                    var m = U8(p + 2);
                    var w = U8(p + 3) | U8(p + 4) << 8;
                    // Modes 32 and 33 send 24 dots per column in 3 bytes, and other modes send 8
                    // dots in 1 byte. For example, m = 33 and w = 384 gives 1152 data bytes and 24
                    // new rows.
                    var nb = m is 0x20 or 0x21 ? 3 : 1;
                    var start = p + 5;
                    var limit = Math.Min(d.Length, start + w * nb);
                    if (line.Count > 0) endLine();
                    var bits = 8 * nb;
                    // Successive ESC * rows of the same width stack into one image.
                    if (band is null || band.Width != w)
                    {
                        endImages();
                        band = new MonoImage(w, 0);
                    }
                    var dy0 = band.Grow(bits);
                    for (var c = 0; c < w; c++)
                        for (var k = 0; k < nb; k++)
                        {
                            var i = start + c * nb + k;
                            if (i >= limit) break;
                            var v = d[i];
                            for (var bit = 0; bit < 8; bit++)
                                if ((v & (0x80 >> bit)) != 0)
                                    band[c, dy0 + k * 8 + bit] = true;
                        }
                    // Returning limit ends parsing cleanly when the data is truncated.
                    return limit;
                default: return p + 2;
            }
        }

        // GS commands
        int ImageCommands()
        {
            var f = U8(p + 1);
            switch (f)
            {
                case 0x56: // GS V: cut
                    var cutType = U8(p + 2);
                    endLine();
                    endImages();
                    // These cut functions carry an extra feed byte.
                    return cutType is 'A' or 'a' or 'B' or 'b' or 'g' or 'h' ? p + 4 : p + 3;
                case 0x76 when U8(p + 2) == 0x30: // ESC/POS Raster = GSv0
                    var wB = U16(p + 4);
                    var h = U16(p + 6);
                    var start = p + 8;
                    // wB bytes per row times h rows, computed as long to avoid overflow.
                    var end = (int)Math.Min(d.Length, start + (long)wB * h);
                    AddRaster(start, wB, h, end);
                    return end;
                case 0x28: // GS ( L: graphics; function 112 stores a raster image
                    if (U8(p + 2) == 0x4C)
                    {
                        var len = U16(p + 3);
                        // Function 112 (0x70) stores a raster; the width in dots is rounded up to
                        // bytes, so 300 dots gives 38 bytes per row.
                        if (U8(p + 6) == 0x70 && len > 10)
                            AddRaster(p + 15, (U16(p + 11) + 7) / 8, U16(p + 13),
                                Math.Min(d.Length, p + 5 + len));
                        return p + 5 + len;
                    }
                    return p + 5 + U16(p + 3);
                case 0x38 when U8(p + 2) == 0x4C: // same, with 32-bit length
                    var len32 = (uint)(U8(p + 3) | U8(p + 4) << 8 | U8(p + 5) << 16 | U8(p + 6) << 24);
                    var end32 = (int)Math.Min(d.Length, p + 7L + len32);
                    // Same layout as GS ( L, shifted two bytes by the four-byte length.
                    if (U8(p + 8) == 0x70 && len32 > 10)
                        AddRaster(p + 17, (U16(p + 13) + 7) / 8, U16(p + 15), end32);
                    return end32;
                case 0x2A: // GS *: define downloaded bit image
                    return p + 4 + U8(p + 2) * U8(p + 3) * 8;
                case 0x6B: // GS k: barcode
                    // Barcode forms 0–6 end at a NUL byte; higher forms give a length byte.
                    if (U8(p + 2) <= 6)
                    {
                        var nul = p + 3;
                        while (nul < d.Length && d[nul] != 0) nul++;
                        return nul + 1;
                    }
                    return p + 4 + U8(p + 3);
                case 0x24 or 0x4C or 0x50 or 0x57 or 0x5C: return p + 4;
                case 0x21 or 0x2F or 0x42 or 0x45 or 0x48 or 0x49 or 0x54 or 0x5A
                    or 0x61 or 0x62 or 0x66 or 0x68 or 0x72 or 0x77: return p + 3;
                default: return p + 2;
            }
        }

        // FS commands
        int KanjiCommands()
        {
            switch (U8(p + 1))
            {
                case 0x28:
                    return p + 5 + U16(p + 3);
                case 0x70:
                    return p + 4;
                case 0x71: // FS q: n NV bit images, each x, y and x*y*8 bytes
                    long q = p + 3;
                    for (var i = 0; i < U8(p + 2) && q < d.Length; i++)
                        q += 4 + 8L * U16((int)q) * U16((int)q + 2);
                    return (int)Math.Min(q, d.Length);
                case 0x21 or 0x2D or 0x43 or 0x53 or 0x57: return p + 3;
            }
            return p + 2;
        }

        void AddRaster(int start, int wB, int h, int end)
        {
            // Widths over 1024 bytes (8192 dots) or heights over 20000 rows are ignored.
            if (wB <= 0 || h <= 0 || wB > 1024 || h > 20000) return;
            end = Math.Min(end, d.Length);
            if (start >= end) return;
            // Height is cut to the rows the data covers, rounding up; with wB = 48 and 100 bytes,
            // 3 rows are added and the third stays partly blank.
            h = (int)Math.Min(h, ((long)end - start + wB - 1) / wB);
            var width = wB * 8;
            if (raster is null || raster.Width != width)
            {
                endImages();
                raster = new MonoImage(width, 0);
            }
            var dy0 = raster.Grow(h);
            for (var y = 0; y < h; y++)
                for (var c = 0; c < wB; c++)
                {
                    var i = start + y * wB + c;
                    if (i >= end) return;
                    var v = d[i];
                    // Zero bytes need no work because new rows start blank.
                    if (v == 0) continue;
                    for (var bit = 0; bit < 8; bit++)
                        if ((v & (0x80 >> bit)) != 0)
                            raster[c * 8 + bit, dy0 + y] = true;
                }
        }
    }
}
