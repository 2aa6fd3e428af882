using PelviTor.Desktop.Pos;

namespace PelviTor.Desktop.Receipt;

/// <summary>Bir fiskin parse sonucu. Gercek parserin (sonraki asama) donduracegi sozlesme.</summary>
public sealed class ParsedReceipt
{
    public List<string>      Lines { get; init; } = new();
    public List<ReceiptItem> Items { get; init; } = new();
    public string Key  { get; init; } = "";   // firma+BenzersizKey
    public string Source { get; init; } = "";
    public string? Number { get; init; }      // GibFaturaNo (OCR/HTML hangisi bulduysa)
    public string? SoldAt { get; init; }      // tarih yyyy-MM-dd HH:mm
    public bool IsCancel { get; init; }
    public bool HasTotal { get; init; }
    public bool Verified { get; init; }       // OCR ile birebir kontrol edildi

    public List<SaleLine> ToSaleLines() =>
        Items.Select((it, i) => new SaleLine
        {
            ExternalId = $"{Key}:{i}",
            // receiptId = GIB fatura no (satisla ayni deger): refund UI buna gore cozer,
            // iade POST'u receiptNo'ya bunu koyar.
            ReceiptId  = Number ?? Key,
            Name = it.Name,
            Qty  = IsCancel ? -Math.Abs(it.Qty) : it.Qty,
            SoldAt = SoldAt,
        }).ToList();
}
