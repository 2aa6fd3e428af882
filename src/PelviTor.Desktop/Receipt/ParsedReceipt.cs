using PelviTor.Desktop.Pos;

namespace PelviTor.Desktop.Receipt;

/// <summary>What <see cref="ReceiptParser.Parse"/> read from one receipt.</summary>
public sealed class ParsedReceipt
{
    public List<string>      Lines { get; init; } = new();
    public List<ReceiptItem> Items { get; init; } = new();
    public string Key  { get; init; } = "";   // identifies the receipt across re-reads
    public string Source { get; init; } = "";
    public string? Number { get; init; }      // the printed receipt number
    public string? SoldAt { get; init; }      // the sale time, ISO with the local offset
    public bool IsCancel { get; init; }
    public bool HasTotal { get; init; }
    public bool Verified { get; init; }       // the items at their menu prices add up to the total

    public List<SaleLine> ToSaleLines() =>
        Items.Select((it, i) => new SaleLine
        {
            ExternalId = $"{Key}:{i}",
            // The printed number, the same on a sale and on its void, or the key when none was read.
            ReceiptId  = Number ?? Key,
            Name = it.Name,
            Qty  = IsCancel ? -Math.Abs(it.Qty) : it.Qty,
            SoldAt = SoldAt,
        }).ToList();
}
