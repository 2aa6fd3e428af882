/*
 * Client for the PelviTor POS endpoints. The constructor fixes the base address, bearer token,
 * user agent and diagnostic header once, for all requests. Every public call goes through
 * CallAsync. CallAsync serializes the body with PosConfig.Json and parses the reply as a JSON
 * object. It throws PosServerException when the reply is not 2xx, is not an object or carries
 * ok:false. SendAsync splits sales into chunks of Batch and totals the counts from each chunk with
 * SendResult.Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelviTor.Desktop.Receipt;

namespace PelviTor.Desktop.Pos;

/// <summary>A non-2xx answer (or an ok:false body) from PelviTor.</summary>
public sealed class PosServerException(HttpStatusCode status, string? code, string message) : Exception(message)
{
    /// <summary>
    /// Keeps the real status, which can be 2xx when the failure came from an ok:false body.
    /// </summary>
    public HttpStatusCode Status { get; } = status;
    public string? Code { get; } = code;
}

/// <summary>What GET /api/pos/ping reports about the token's binding.</summary>
/// <param name="Connector">Bound connector name.</param>
/// <param name="Business">Business name.</param>
/// <param name="Branch">Branch name.</param>
public sealed record PingResult(string Connector, string Business, string Branch);

/// <summary>What PelviTor has to say about a batch of sales.</summary>
public sealed class SendResult
{
    public int Applied { get; set; }
    public int Pending { get; set; }
    public int Duplicates { get; set; }
    public int Voided { get; set; }
    public int Invalid { get; set; }

    /// <summary>
    /// Sums each counter field by field, so SendAsync can total several batch replies into one
    /// result.
    /// </summary>
    public void Add(SendResult o)
    {
        Applied += o.Applied;
        Pending += o.Pending;
        Duplicates += o.Duplicates;
        Voided += o.Voided;
        Invalid += o.Invalid;
    }

    /// <summary>
    /// Invalid appears only when above zero, e.g. "applied 3, waiting for match 1, voided 0,
    /// already sent 2".
    /// </summary>
    public override string ToString() =>
        $"applied {Applied}, waiting for match {Pending}, voided {Voided}, already sent {Duplicates}"
        + (Invalid > 0 ? $", invalid {Invalid}" : "");
}

/// <summary>
/// HTTP client for the PelviTor POS connector endpoints (api/pos/*). The bearer
/// token goes in the Authorization header.
/// </summary>
public sealed class PosApi : IDisposable
{
    /// <summary>
    /// SendAsync splits 1200 lines into three requests of 500, 500 and 200.
    /// </summary>
    public const int Batch = 500;               // sales per request
    private readonly HttpClient http;

    public PosApi(string serverUrl, string token)
    {
        http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelviTorDesktop/" + AppSettings.Version + " (pos)");
        // Any failure while building or adding the diagnostic header is swallowed, so the client
        // is still created without it.
        try { http.DefaultRequestHeaders.Add("X-PelviTor-Diag", Diag.Line()); } catch { }
    }

    /// <summary>POST /api/pos/log -- sends a log line to the server.</summary>
    public async Task PostLogAsync(string log, CancellationToken ct = default) =>
        await CallAsync(HttpMethod.Post, "api/pos/log", new { log }, ct);

    /// <summary>POST /api/pos/rawreceipt -- uploads a captured receipt as base64.</summary>
    public async Task PostRawReceiptAsync(string name, string base64, CancellationToken ct = default) =>
        await CallAsync(HttpMethod.Post, "api/pos/rawreceipt", new { name, base64 }, ct);

    /// <summary>GET /api/pos/ping -- confirms the token and identifies the binding.</summary>
    public async Task<PingResult> PingAsync(CancellationToken ct = default)
    {
        // Missing or non-string fields come back as empty strings rather than failing.
        var j = await CallAsync(HttpMethod.Get, "api/pos/ping", null, ct);
        return new PingResult(Str(j, "connector"), Str(j, "business"), Str(j, "branch"));
    }

    /// <summary>GET /api/pos/menu -- the branch's menu names.</summary>
    public async Task<List<MenuName>> MenuAsync(CancellationToken ct = default)
    {
        var j = await CallAsync(HttpMethod.Get, "api/pos/menu", null, ct);
        // A reply without "items" gives an empty list.
        return j.TryGetProperty("items", out var items)
            ? MenuName.FromJson(items.GetRawText())
            : new();
    }

    /// <summary>
    /// An empty list sends no request and returns all zeros. Batches go one after another. If a
    /// batch throws, the exception propagates and the totals of earlier batches are not returned.
    /// </summary>
    public async Task<SendResult> SendAsync(string sourceKey, IReadOnlyList<SaleLine> lines, CancellationToken ct = default)
    {
        var result = new SendResult();
        for (var i = 0; i < lines.Count; i += Batch)
        {
            var body = new { sourceKey, sales = lines.Skip(i).Take(Batch).ToList() };
            var j = await CallAsync(HttpMethod.Post, "api/pos/sales", body, ct);
            result.Add(new SendResult
            {
                Applied = Int(j, "applied"),
                Pending = Int(j, "pending"),
                Duplicates = Int(j, "duplicates"),
                Voided = Int(j, "voided"),
                Invalid = Int(j, "invalid"),
            });
        }
        return result;
    }

    private async Task<JsonElement> CallAsync(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, route);
        if (body != null) req.Content = JsonContent.Create(body, options: PosConfig.Json);

        var res = await http.SendAsync(req, ct);

        using (res)
        {
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonElement j;
            // An empty or blank body is read as {}. Clone detaches the element from the parsed
            // document. Text that is not JSON becomes a "bad_response" error that keeps the
            // status.
            try { j = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone(); }
            catch (JsonException) { throw new PosServerException(res.StatusCode, "bad_response", $"پاسخ نامعتبر از سرور (HTTP {(int)res.StatusCode})"); }
            if (!res.IsSuccessStatusCode || j.ValueKind != JsonValueKind.Object ||
                (j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
            {
                // The code comes from "error". The message comes from "message" or falls back to
                // e.g. "HTTP 500".
                throw new PosServerException(res.StatusCode, Str(j, "error"), Str(j, "message") is { Length: > 0 } m ? m : $"HTTP {(int)res.StatusCode}");
            }
            return j;
        }
    }

    /// <summary>
    /// Gives "" for a non-object, a missing key, a non-string value or a null string.
    /// </summary>
    private static string Str(JsonElement j, string k) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Gives 0 for a non-object, a missing key or a non-number. GetInt32 throws for numbers that
    /// are not whole Int32 values, such as 3.5.
    /// </summary>
    private static int Int(JsonElement j, string k) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Disposing releases the HttpClient, so the instance cannot send anything afterwards.
    /// </summary>
    public void Dispose() => http.Dispose();
}
