namespace PelviTor.Desktop.Receipt;

/// <summary>Monochrome image whose height can grow row by row.</summary>
public sealed class MonoImage
{
    private readonly List<bool[]> rows;

    public MonoImage(int width, int height)
    {
        Width = width;
        Height = height;
        rows = Enumerable.Range(0, height).Select(_ => new bool[width]).ToList();
    }

    public int Width { get; }
    public int Height { get; private set; }
    public bool this[int x, int y] { get => rows[y][x]; set => rows[y][x] = value; }

    /// <summary>Adds blank rows at the bottom and returns the index of the first one.</summary>
    public int Grow(int extra)
    {
        var y0 = Height;
        for (var k = 0; k < extra; k++) rows.Add(new bool[Width]);
        Height += extra;
        return y0;
    }

    public bool IsBlank => rows.All(r => r.All(b => !b));
}
