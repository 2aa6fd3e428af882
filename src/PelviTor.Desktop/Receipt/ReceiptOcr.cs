using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PelviTor.Desktop.Core;
using Tesseract;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// Persian OCR of receipt images through the Tesseract engine, with digit
/// tokens re-checked by <see cref="DigitReader"/>.
/// </summary>
public static class ReceiptOcr
{
    /// <summary>
    /// Gate serializes every use of the single engine. Engine() itself does no locking and is only
    /// called under Gate.
    /// </summary>
    private static readonly object Gate = new();
    private static TesseractEngine? engine;

    // Match error at or below which a DigitReader read is trusted for a word
    // Tesseract read without any digit; PELVITOR_DIGIT_STRICT overrides it.
    private static readonly float StrictMatch = float.TryParse(
        Environment.GetEnvironmentVariable("PELVITOR_DIGIT_STRICT"),
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0.035f;

    private static string DataDir => Path.Combine(AppPaths.Root, "tessdata");
    private static string NativeDir => Path.Combine(AppPaths.Root, "native");
    private static string NativeBinDir =>
        Path.Combine(NativeDir, Environment.Is64BitProcess ? "x64" : "x86");

    /// <summary>
    /// Leptonica/Tesseract native libraries are unpacked from the app bundle
    /// and loaded from disk; the search path is pointed at their folder
    /// before the engine loads.
    /// </summary>
    private static void UnpackNative()
    {
        Directory.CreateDirectory(NativeBinDir);
        foreach (var name in new[] { "leptonica-1.82.0.dll", "tesseract50.dll" })
        {
            var dest = Path.Combine(NativeBinDir, name);
            using var source = typeof(ReceiptOcr).Assembly.GetManifestResourceStream(
                "PelviTor.Desktop.Assets.native." + name);
            // A missing embedded DLL stops unpacking, and CustomSearchPath is then never set.
            if (source is null) return;
            // Only the size is compared, so a different file of the same length is kept as it is.
            if (File.Exists(dest) && new FileInfo(dest).Length == source.Length) continue;
            // Another process may be loading the DLL right now.
            try
            {
                using var file = File.Create(dest);
                source.CopyTo(file);
            }
            catch (IOException)
            {
            }
        }
        // This points at NativeDir, not NativeBinDir. The x64 or x86 folder below it matches the
        // process bitness set above.
        TesseractEnviornment.CustomSearchPath = NativeDir;
    }

    private static TesseractEngine Engine()
    {
        // The engine is built once per process and reused for every later read.
        if (engine is not null) return engine;
        UnpackNative();
        Directory.CreateDirectory(DataDir);
        // Unpack the model once; `fas` for Persian, `eng` for Latin.
        foreach (var lang in new[] { "fas", "eng" })
        {
            var dest = Path.Combine(DataDir, lang + ".traineddata");
            using var source = typeof(ReceiptOcr).Assembly.GetManifestResourceStream(
                $"PelviTor.Desktop.Assets.tessdata.{lang}.traineddata")
                ?? throw new FileNotFoundException($"OCR model {lang} missing from the app");
            // Unlike the native DLLs, a missing model throws, and a failed write is not caught.
            if (!File.Exists(dest) || new FileInfo(dest).Length != source.Length)
            {
                using var file = File.Create(dest);
                source.CopyTo(file);
            }
        }
        // Both models are unpacked, so PELVITOR_OCR_LANG may name either one or a combination such
        // as "fas+eng".
        engine = new TesseractEngine(
            DataDir,
            Environment.GetEnvironmentVariable("PELVITOR_OCR_LANG") ?? "fas",
            EngineMode.LstmOnly);
        // This is for the full-page pass only. The band re-reads below pass RawLine explicitly.
        engine.DefaultPageSegMode = PageSegMode.SingleBlock;
        // Structural whitespace (columns) must survive into the read line.
        engine.SetVariable("preserve_interword_spaces", "1");
        return engine;
    }

    /// <summary>
    /// Read the page: one full-page pass first, then every ink row the pass
    /// left uncovered is cropped out of the original image and OCR'd as a
    /// raw line. Lines come back ordered top to bottom.
    /// </summary>
    public static List<string> Read(MonoImage image, int scale = 0)
    {
        // Zero or a negative scale asks for the default: PELVITOR_OCR_SCALE if it parses,
        // otherwise 3.
        if (scale <= 0)
            scale = int.TryParse(Environment.GetEnvironmentVariable("PELVITOR_OCR_SCALE"), out var s) ? s : 3;

        using var bitmap = ToBitmap(image, scale);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

        lock (Gate)
        {
            var tesseract = Engine();
            var lines = new List<(int Top, int Bottom, string Text)>();
            using (var pix = Pix.LoadFromMemory(stream.ToArray()))
            using (var page = tesseract.Process(pix))
                lines.AddRange(LinesFromWords(page, scale, image));

            // Covered ranges are in image pixels and half-open, [Top, Bottom).
            var covered = lines.Select(l => (l.Top, l.Bottom)).ToList();
            foreach (var (y1, y2) in InkRows(image, covered))
            {
                // Each band gets 4 px of padding on both sides, clamped to the image. The band's
                // lines are shifted back by y0 so that all lines sort in one coordinate space.
                var y0 = Math.Max(0, y1 - 4);
                var y3 = Math.Min(image.Height, y2 + 4);
                var band = Crop(image, y0, y3);
                using var bandBitmap = ToBitmap(band, scale);
                using var bandStream = new MemoryStream();
                bandBitmap.Save(bandStream, System.Drawing.Imaging.ImageFormat.Png);
                using var bandPix = Pix.LoadFromMemory(bandStream.ToArray());
                using var bandPage = tesseract.Process(bandPix, PageSegMode.RawLine);
                lines.AddRange(LinesFromWords(bandPage, scale, band)
                    .Select(l => (l.Top + y0, l.Bottom + y0, l.Text)));
            }
            // OrderBy is stable, so lines with the same Top keep the order in which they were
            // found.
            return lines.OrderBy(l => l.Top).Select(l => l.Text).ToList();
        }
    }

    /// <summary>
    /// Dark runs on the page not already inside an OCR'd band, ignoring
    /// specks: a 10-px minimum height is what decides a real text row.
    /// </summary>
    private static List<(int Top, int Bottom)> InkRows(
        MonoImage image, List<(int Top, int Bottom)> covered)
    {
        var rows = new List<(int Top, int Bottom)>();
        int start = -1;
        // The loop runs one step past the last row, so a run that reaches the bottom edge is still
        // closed.
        for (var y = 0; y <= image.Height; y++)
        {
            var ink = false;
            // Covered rows count as blank, so a covered line splits a run in two.
            if (y < image.Height && !covered.Any(c => y >= c.Top && y < c.Bottom))
                for (var x = 0; x < image.Width && !ink; x++) ink = image[x, y];
            if (ink && start < 0) start = y;
            if (!ink && start >= 0)
            {
                // For example, a run over rows 20–26 (7 rows) is dropped, and one over rows 20–29
                // becomes (20, 30).
                if (y - start >= 10) rows.Add((start, y));
                start = -1;
            }
        }
        return rows;
    }

    private static MonoImage Crop(MonoImage image, int y1, int y2)
    {
        // y2 is exclusive; the crop is y2 − y1 rows tall at full width.
        var crop = new MonoImage(image.Width, y2 - y1);
        for (var y = y1; y < y2; y++)
            for (var x = 0; x < image.Width; x++)
                if (image[x, y]) crop[x, y - y1] = true;
        return crop;
    }

    /// <summary>
    /// Words joined into ordered lines. A line's words go right to left by
    /// x; a gap much wider than a word gap is a column break, and abutted
    /// digit reads rejoin as one token.
    /// </summary>
    private static List<(int Top, int Bottom, string Text)> LinesFromWords(
        Page page, int scale, MonoImage image)
    {
        // Page pixels back to image pixels (the bitmap has a 16-px margin).
        int Unscale(int v) => (v - 16) / scale;

        // (text, box) in page pixels, per Tesseract text line.
        var found = new List<List<(string Text, Rect Box)>>();
        using (var iterator = page.GetIterator())
        {
            iterator.Begin();
            do
            {
                // The Count == 0 check gives the first word a list even when the iterator does not
                // report it as the start of a line.
                if (iterator.IsAtBeginningOf(PageIteratorLevel.TextLine) || found.Count == 0)
                    found.Add(new List<(string, Rect)>());
                var text = iterator.GetText(PageIteratorLevel.Word)?.Trim();
                // In a do-while, continue still evaluates the condition, so a skipped word still
                // advances the iterator.
                if (string.IsNullOrEmpty(text)) continue;
                if (!iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var box)) continue;
                found[^1].Add((text, box));
            }
            while (iterator.Next(PageIteratorLevel.Word));
        }

        // Every token is read by DigitReader too; a read counts only where
        // the word already carries a digit or the read is close enough.
        var rows = new List<List<(string Text, int X1, int X2, bool Digit, int Y1, int Y2)>>();
        foreach (var words in found.Where(l => l.Count > 0))
        {
            // reads stays index-aligned with words; a read that Accepts rejects becomes null.
            List<(string Text, int Y, int Height, float Error)?> reads = words
                .Select(w => DigitReader.Read(image, Unscale(w.Box.X1), Unscale(w.Box.Y1),
                    Unscale(w.Box.X2), Unscale(w.Box.Y2), null))
                .Select((r, i) => Accepts(words[i].Text, r) ? r : null)
                .ToList();
            var lineH = Unscale(words.Max(w => w.Box.Y2)) - Unscale(words.Min(w => w.Box.Y1));
            // Reads of at least 40% of the line height give the reference
            // glyph: their median by height.
            var glyphs = reads
                .Where(r => r.HasValue && r.Value.Height >= lineH * 0.4)
                .Select(r => r!.Value)
                .OrderBy(r => r.Height)
                .ToList();
            if (glyphs.Count > 0)
            {
                // With an even count this picks the upper middle. For example, heights 8, 9, 12,
                // 14 give 12.
                var reference = glyphs[glyphs.Count / 2];
                // Missing or undersized reads are re-read against the
                // reference glyph's vertical extent.
                for (var i = 0; i < words.Count; i++)
                {
                    // With a reference height of 12, reads of 8 px or more are kept (0.6 × 12 =
                    // 7.2).
                    if (reads[i] is { } read && read.Height >= reference.Height * 0.6) continue;
                    var box = words[i].Box;
                    var tall = DigitReader.Read(
                        image, Unscale(box.X1), Math.Min(Unscale(box.Y1), reference.Y),
                        Unscale(box.X2), Math.Max(Unscale(box.Y2), reference.Y + reference.Height),
                        (reference.Y, reference.Height));
                    // A re-read that is not accepted leaves the earlier read, even an undersized
                    // one, in place.
                    if (Accepts(words[i].Text, tall)) reads[i] = tall;
                }
            }
            // Digit marks an accepted DigitReader read, whose text replaces Tesseract's. Boxes
            // stay in page pixels.
            rows.Add(words.Select((w, i) => (Text: reads[i]?.Text ?? w.Text,
                X1: w.Box.X1, X2: w.Box.X2, Digit: reads[i].HasValue,
                Y1: w.Box.Y1, Y2: w.Box.Y2)).ToList());
        }

        // This is 24 image pixels expressed in page pixels; at scale 3 it is 72.
        var threshold = 24 * scale;
        var result = new List<(int Top, int Bottom, string Text)>();
        foreach (var line in rows.Where(l => l.Count > 0))
        {
            var rightToLeft = line.OrderByDescending(w => w.X2).ToList();
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < rightToLeft.Count; i++)
            {
                var w = rightToLeft[i];
                // The gap runs from the right-hand word's left edge to this word's right edge;
                // overlapping boxes give a negative gap.
                var gap = i == 0 ? 0 : rightToLeft[i - 1].X1 - w.X2;
                // Digit fragments that nearly touch are one number.
                if (i > 0 && w.Digit && rightToLeft[i - 1].Digit && gap < 10 * scale)
                    sb.Insert(sb.ToString().LastIndexOf(' ') + 1, w.Text);
                else
                {
                    if (i > 0)
                        sb.Append(gap > threshold ? "   " : " ");
                    sb.Append(w.Text);
                }
            }
            // Directional marks would leak into field values.
            var text = sb.ToString().Replace("\u200E", "").Replace("\u200F", "").Trim();
            if (text.Length > 0)
                result.Add((Unscale(line.Min(w => w.Y1)), Unscale(line.Max(w => w.Y2)), text));
        }
        return result;
    }

    /// <summary>
    /// A DigitReader read counts when the word already carries a digit or
    /// the read is close enough.
    /// </summary>
    internal static bool Accepts(string word, (string Text, int Y, int Height, float Error)? r) =>
        r is not null && (word.Any(char.IsDigit) || r.Value.Error <= StrictMatch);

    public static System.Drawing.Bitmap ToBitmap(MonoImage image, int scale)
    {
        // This margin must equal the 16 subtracted in Unscale inside LinesFromWords, or every box
        // lands in the wrong place.
        const int margin = 16;
        var width = image.Width * scale + margin * 2;
        var height = image.Height * scale + margin * 2;
        var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
            g.Clear(System.Drawing.Color.White);

        var data = bitmap.LockBits(
            new System.Drawing.Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            var stride = data.Stride;
            // Rows are addressed by stride, which can include padding beyond width × 3, so the
            // buffer covers stride × height bytes.
            var buffer = new byte[stride * height];
            // The whole locked area is written back below, so every byte starts white.
            for (var i = 0; i < buffer.Length; i++) buffer[i] = 255;
            for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                if (!image[x, y]) continue;
                for (var dy = 0; dy < scale; dy++)
                {
                    var offset = (margin + y * scale + dy) * stride;
                    for (var dx = 0; dx < scale; dx++)
                    {
                        // In 24bpp each pixel takes 3 bytes; all three are set to 0 for black.
                        var p = offset + (margin + x * scale + dx) * 3;
                        buffer[p] = buffer[p + 1] = buffer[p + 2] = 0;
                    }
                }
            }
            Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        // The caller owns the bitmap and disposes it.
        return bitmap;
    }
}
