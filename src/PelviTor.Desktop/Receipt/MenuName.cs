using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using PelviTor.Desktop.Core;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// A menu entry: a name and its menu price. The JSON may hold bare strings
/// or objects with a name and a price; both forms are accepted here.
/// </summary>
public sealed record MenuName(string Name, decimal Price = 0m)
{
    public static List<MenuName> FromJson(string json)
    {
        var result = new List<MenuName>();
        using var doc = JsonDocument.Parse(json);
        // A non-array root gives an empty list instead of an error.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            // Empty strings are skipped rather than added as nameless entries.
            if (e.ValueKind == JsonValueKind.String
                && e.GetString() is { Length: > 0 } s)
            {
                result.Add(new MenuName(s));
                continue;
            }
            if (e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("name", out var n)
                && n.GetString() is { Length: > 0 } name)
            {
                // A missing or non-numeric price falls back to zero.
                var price = e.TryGetProperty("price", out var p)
                    && p.ValueKind == JsonValueKind.Number
                    ? p.GetDecimal() : 0m;
                // Negative prices are clamped to zero, so a price of -2.5 becomes 0.
                result.Add(new MenuName(name, Math.Max(0m, price)));
            }
        }
        return result;
    }
}
