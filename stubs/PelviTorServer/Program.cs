// Stand-in for the PelviTor server's POS endpoints (api/pos/ping, menu, sales, log, rawreceipt), for running and
// testing the desktop app on this machine. It listens on 127.0.0.1 only, answers from its data file (tokens with
// their binding, each branch's menu) and from what it receives, and appends everything it received, with the
// outcome of each sale, to its record file (one JSON object a line).
//   mono PelviTorServer.exe [--port 5080] [--data data.json] [--record record.jsonl]
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelviTor.StandIn;

public sealed class PelviTorServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly JsonNode data;
    private readonly string recordFile;
    private readonly HashSet<string> received = [];   // sourceKey + externalId

    public PelviTorServer(int port, string dataFile, string recordFile)
    {
        data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        this.recordFile = recordFile;
        if (File.Exists(recordFile))
            foreach (var line in File.ReadAllLines(recordFile).Select(l => JsonNode.Parse(l)!).Where(l => (string?)l["kind"] == "sale"))
                received.Add(line["sourceKey"] + "\n" + line["externalId"]);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static void Main(string[] args)
    {
        string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        using var server = new PelviTorServer(int.Parse(Arg("--port", "5080")),
            Arg("--data", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")), Arg("--record", "record.jsonl"));
        server.Start();
        Console.WriteLine("PelviTor stand-in listening on 127.0.0.1:" + Arg("--port", "5080"));
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                lock (received) Answer(context);
            }
        });
    }

    private void Answer(HttpListenerContext context)
    {
        var (status, body) = Handle(context.Request);
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private (int, JsonNode) Handle(HttpListenerRequest request)
    {
        var token = request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        if (data["tokens"]![token] is not JsonObject binding)
            return (401, new JsonObject { ["ok"] = false, ["error"] = "invalid_token", ["message"] = "کلید معتبر نیست یا لغو شده." });
        JsonNode? body = null;
        if (request.HasEntityBody)
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = JsonNode.Parse(reader.ReadToEnd());
        var menu = data["menus"]?[(string)binding["branch"]!]?.AsArray() ?? [];

        switch (request.HttpMethod + " " + request.Url!.AbsolutePath)
        {
            case "GET /api/pos/ping":
                return (200, new JsonObject { ["ok"] = true, ["connector"] = (string?)binding["connector"], ["business"] = (string?)binding["business"], ["branch"] = (string?)binding["branch"] });
            case "GET /api/pos/menu":
                return (200, new JsonObject { ["ok"] = true, ["items"] = menu.DeepClone() });
            case "POST /api/pos/sales":
                var counts = new Dictionary<string, int> { ["applied"] = 0, ["pending"] = 0, ["duplicates"] = 0, ["voided"] = 0, ["invalid"] = 0 };
                var sourceKey = (string?)body?["sourceKey"] ?? "";
                foreach (var sale in body?["sales"]?.AsArray() ?? [])
                {
                    var name = ((string?)sale!["name"])?.Trim() ?? "";
                    var qty = sale["qty"]?.GetValue<decimal>() ?? 0;
                    var outcome = name.Length == 0 || qty == 0 ? "invalid"
                        : !received.Add(sourceKey + "\n" + sale["externalId"]) ? "duplicates"
                        : sale["voided"]?.GetValue<bool>() == true ? "voided"
                        : menu.Any(m => (string?)m!["name"] == name) ? "applied" : "pending";
                    counts[outcome]++;
                    if (outcome is not ("invalid" or "duplicates"))
                        Record(new JsonObject { ["kind"] = "sale", ["sourceKey"] = sourceKey, ["externalId"] = (string?)sale["externalId"],
                            ["name"] = name, ["qty"] = qty, ["soldAt"] = (string?)sale["soldAt"], ["outcome"] = outcome });
                }
                var answer = new JsonObject { ["ok"] = true };
                foreach (var count in counts) answer[count.Key] = count.Value;
                return (200, answer);
            case "POST /api/pos/log":
                Record(new JsonObject { ["kind"] = "log", ["log"] = (string?)body?["log"] });
                return (200, new JsonObject { ["ok"] = true });
            case "POST /api/pos/rawreceipt":
                Record(new JsonObject { ["kind"] = "rawreceipt", ["name"] = (string?)body?["name"], ["bytes"] = Convert.FromBase64String((string?)body?["base64"] ?? "").Length });
                return (200, new JsonObject { ["ok"] = true });
            default:
                return (404, new JsonObject { ["ok"] = false, ["error"] = "not_found", ["message"] = "مسیر پیدا نشد." });
        }
    }

    private void Record(JsonObject entry) =>
        File.AppendAllText(recordFile, entry.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n");

    public void Dispose() => listener.Close();
}
