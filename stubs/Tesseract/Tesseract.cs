// Stand-in for the Tesseract .NET wrapper package (not served here): only the members ReceiptOcr calls,
// handing the work on to the system's libtesseract and leptonica through their C API.
using System;
using System.Runtime.InteropServices;

namespace Tesseract;

public enum EngineMode { LstmOnly = 1 }

public enum PageSegMode { SingleBlock = 6, RawLine = 13 }

public enum PageIteratorLevel { TextLine = 2, Word = 3 }

public readonly struct Rect(int x1, int y1, int x2, int y2)
{
    public int X1 { get; } = x1;
    public int Y1 { get; } = y1;
    public int X2 { get; } = x2;
    public int Y2 { get; } = y2;
}

public static class TesseractEnviornment
{
    /// <summary>Where the wrapper looks for its native libraries; the system's libraries are used here.</summary>
    public static string? CustomSearchPath { get; set; }
}

public sealed class Pix : IDisposable
{
    internal IntPtr Handle;

    private Pix(IntPtr handle) => Handle = handle;

    public static Pix LoadFromMemory(byte[] data)
    {
        var handle = Native.pixReadMem(data, (UIntPtr)data.Length);
        // An unreadable image throws InvalidOperationException in this stub, where the wrapper
        // throws IOException.
        return handle == IntPtr.Zero ? throw new InvalidOperationException("leptonica could not read the image") : new Pix(handle);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle);
    }
}

public sealed class TesseractEngine : IDisposable
{
    private IntPtr handle = Native.TessBaseAPICreate();

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        // A failed init throws InvalidOperationException here, where the wrapper throws
        // TesseractException.
        if (Native.TessBaseAPIInit2(handle, datapath, language, (int)engineMode) != 0)
            throw new InvalidOperationException($"tesseract could not load «{language}» from {datapath}");
    }

    public PageSegMode DefaultPageSegMode { get; set; } = PageSegMode.SingleBlock;

    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(handle, name, value) != 0;

    public Page Process(Pix image) => Process(image, DefaultPageSegMode);

    /// <summary>
    /// Nothing here stops a second Process call while an earlier Page is still undisposed; the
    /// wrapper throws InvalidOperationException in that case.
    /// </summary>
    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        Native.TessBaseAPISetPageSegMode(handle, (int)pageSegMode);
        Native.TessBaseAPISetImage2(handle, image.Handle);
        if (Native.TessBaseAPIRecognize(handle, IntPtr.Zero) != 0) throw new InvalidOperationException("tesseract could not recognize the image");
        return new Page(handle);
    }

    public void Dispose()
    {
        if (handle == IntPtr.Zero) return;
        Native.TessBaseAPIEnd(handle);
        Native.TessBaseAPIDelete(handle);
        handle = IntPtr.Zero;
    }
}

/// <summary>The recognized page; the engine holds its results until the page is disposed.</summary>
public sealed class Page : IDisposable
{
    private readonly IntPtr api;

    internal Page(IntPtr api) => this.api = api;

    public ResultIterator GetIterator() => new(Native.TessBaseAPIGetIterator(api));

    public void Dispose() => Native.TessBaseAPIClear(api);
}

public sealed class ResultIterator : IDisposable
{
    private readonly IntPtr handle;
    private readonly IntPtr page;

    internal ResultIterator(IntPtr handle)
    {
        this.handle = handle;
        page = handle == IntPtr.Zero ? IntPtr.Zero : Native.TessResultIteratorGetPageIterator(handle);
    }

    public void Begin()
    {
        if (page != IntPtr.Zero) Native.TessPageIteratorBegin(page);
    }

    public bool Next(PageIteratorLevel level) => page != IntPtr.Zero && Native.TessPageIteratorNext(page, (int)level) != 0;

    public bool IsAtBeginningOf(PageIteratorLevel level) => page != IntPtr.Zero && Native.TessPageIteratorIsAtBeginningOf(page, (int)level) != 0;

    public string? GetText(PageIteratorLevel level)
    {
        if (handle == IntPtr.Zero) return null;
        var text = Native.TessResultIteratorGetUTF8Text(handle, (int)level);
        if (text == IntPtr.Zero) return null;
        try
        {
            var length = 0;
            while (Marshal.ReadByte(text, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        finally { Native.TessDeleteText(text); }
    }

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        bounds = default;
        if (page == IntPtr.Zero || Native.TessPageIteratorBoundingBox(page, (int)level, out var left, out var top, out var right, out var bottom) == 0)
            return false;
        bounds = new Rect(left, top, right, bottom);
        return true;
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero) Native.TessResultIteratorDelete(handle);
    }
}

internal static class Native
{
    private const string Tess = "libtesseract.so.5";
    private const string Lept = "liblept.so.5";

    [DllImport(Lept)] internal static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
    [DllImport(Lept)] internal static extern void pixDestroy(ref IntPtr pix);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] internal static extern int TessBaseAPIInit2(IntPtr api, string datapath, string language, int oem);
    [DllImport(Tess)] internal static extern int TessBaseAPISetVariable(IntPtr api, string name, string value);
    [DllImport(Tess)] internal static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
    [DllImport(Tess)] internal static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
    [DllImport(Tess)] internal static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
    [DllImport(Tess)] internal static extern void TessBaseAPIClear(IntPtr api);
    [DllImport(Tess)] internal static extern void TessBaseAPIEnd(IntPtr api);
    [DllImport(Tess)] internal static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
    [DllImport(Tess)] internal static extern void TessResultIteratorDelete(IntPtr iterator);
    [DllImport(Tess)] internal static extern void TessDeleteText(IntPtr text);
    [DllImport(Tess)] internal static extern void TessPageIteratorBegin(IntPtr iterator);
    [DllImport(Tess)] internal static extern int TessPageIteratorNext(IntPtr iterator, int level);
    [DllImport(Tess)] internal static extern int TessPageIteratorIsAtBeginningOf(IntPtr iterator, int level);
    [DllImport(Tess)] internal static extern int TessPageIteratorBoundingBox(IntPtr iterator, int level, out int left, out int top, out int right, out int bottom);
}
