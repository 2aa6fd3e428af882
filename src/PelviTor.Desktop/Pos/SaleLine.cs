/*
 * Turns one row keyed by column name, from a SQL reader or a CSV export, into a SaleLine with a
 * normalized quantity, sale time and void flag, using ParseSoldAt for time text in Gregorian or
 * Persian solar dates.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PelviTor.Desktop.Receipt;

namespace PelviTor.Desktop.Pos;

/// <summary>One sold item as PelviTor receives it (the body of api/pos/sales).</summary>
public sealed class SaleLine
{
    public string ExternalId { get; set; } = "";
    public string? ReceiptId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public decimal Qty { get; set; }
    public string? SoldAt { get; set; }
    public bool Voided { get; set; }

    /// <summary>
    /// Year, month and day split by /, - or ., then an optional time after spaces or a lowercase t;
    /// only the start of the text has to match.
    /// </summary>
    private static readonly Regex DateTimeRe = new(@"^(\d{4})[/\-.](\d{1,2})[/\-.](\d{1,2})(?:[ t]+(\d{1,2}):(\d{2})(?::(\d{2}))?)?");

    /// <summary>A row of the source's query (or a CSV line) by column name in any letter case; no line without an id or a name.</summary>
    public static SaleLine? FromRow(IReadOnlyDictionary<string, object?> row)
    {
        object? Get(string column) => row.FirstOrDefault(c => c.Key.Equals(column, StringComparison.OrdinalIgnoreCase)).Value;
        // Numbers and dates use the invariant culture, so 2.5 stays 2.5 under any Windows culture;
        // blank text counts as missing.
        string? Text(string column) => Get(column) switch
        {
            null or DBNull => null,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var v => v.ToString()?.Trim() is { Length: > 0 } s ? s : null,
        };

        var id = Text("id");
        var name = Text("name");
        if (id is null || name is null) return null;
        // ٫ becomes a point and thousands separators are allowed, so 1,250 gives 1250; a missing
        // or unreadable quantity gives 0 and the line is kept.
        var qty = decimal.TryParse(ReceiptParser.Normalize(Text("qty") ?? "").Replace('٫', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var q) ? q : 0m;
        return new SaleLine
        {
            ExternalId = id,
            ReceiptId = Text("receipt_id"),
            Code = Text("code"),
            Name = name,
            Qty = qty,
            SoldAt = Get("sold_at") is DateTime at ? at.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) : ParseSoldAt(Text("sold_at")),
            Voided = Get("voided") is bool b ? b : Text("voided")?.ToLowerInvariant() is "1" or "true" or "yes" or "y" or "بله",
        };
    }

    /// <summary>A sale time, Gregorian or Persian solar (13xx/14xx), as one ISO form with the local offset; null when unreadable.</summary>
    public static string? ParseSoldAt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = ReceiptParser.Normalize(text!);
        DateTime when;
        var m = DateTimeRe.Match(s);
        // An impossible date such as month 13 makes ToDateTime throw, which gives null.
        try
        {
            if (m.Success)
            {
                int N(int g) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) : 0;
                // Years 1300 to 1499 count as Persian solar, so 1402/07/15 14:30 is 7 October 2023
                // 14:30; other years count as Gregorian. Missing time groups give 0, which means
                // midnight.
                Calendar calendar = N(1) is >= 1300 and < 1500 ? new PersianCalendar() : new GregorianCalendar();
                when = calendar.ToDateTime(N(1), N(2), N(3), N(4), N(5), N(6), 0);
            }
            else if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out when)) return null;
        }
        catch (ArgumentOutOfRangeException) { return null; }
        return DateTime.SpecifyKind(when, DateTimeKind.Local).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
    }
}
