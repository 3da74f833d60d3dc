/*
 * Stand-in for the QuaviDor journal's ingest API, which can't be had here: /v1/ingest/heartbeat
 * and /v1/ingest/trades on .NET's HttpListener, bound to 127.0.0.1 only, with its state in memory.
 * It answers as an unpaid plan until a test's own PUT /stub/plan sets Pro; PUT /stub/connections
 * stands in for the journal's Settings → Connections page.
 *   dotnet run --project stubs/QuaviDor -- --port 5080 --key tq_live_demo [--rate 60]
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaviDor;

public sealed class IngestServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string key;
    private readonly int rate;
    // times of the key's requests that were let through in the last minute.
    private readonly Queue<DateTime> recent = new();
    private readonly Dictionary<string, Connection> connections = [];
    private bool pro;

    private sealed class Connection
    {
        public string Status = "pending";
        public string? AccountName;
        public string? BackfillFrom;
        public readonly HashSet<string> FillIds = [];
        public readonly Dictionary<string, double> Positions = [];
    }

    public IngestServer(int port, string key, int rate)
    {
        this.key = key;
        this.rate = rate;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (Arg("--key") is not { Length: > 0 } key)
        {
            Console.Error.WriteLine("usage: --port 5080 --key tq_live_demo [--rate 60]");
            Environment.Exit(2);
            return;
        }
        var port = int.Parse(Arg("--port") ?? "5080", CultureInfo.InvariantCulture);
        using var server = new IngestServer(port, key, int.Parse(Arg("--rate") ?? "60", CultureInfo.InvariantCulture));
        Console.WriteLine($"QuaviDor stand-in on http://127.0.0.1:{port} (unpaid plan until PUT /stub/plan). Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            var text = await reader.ReadToEndAsync();
            // requests are answered one at a time by this loop, so the state needs no lock.
            (int Status, JsonObject Body, int? RetryAfter) answer = Answer(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"], text);
            var json = answer.Body.ToJsonString();
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {answer.Status} {json}");
            ctx.Response.StatusCode = answer.Status;
            ctx.Response.ContentType = "application/json";
            if (answer.RetryAfter is { } wait) ctx.Response.AddHeader("Retry-After", wait.ToString(CultureInfo.InvariantCulture));
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            ctx.Response.Close();
        }
    }

    private (int, JsonObject, int?) Answer(string method, string path, string? auth, string text)
    {
        JsonObject? body = null;
        try { body = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
        var server = Str(body, "brokerServer");
        var account = Str(body, "brokerAccount");
        switch (method, path)
        {
            case ("PUT", "/stub/plan"):
                pro = body?["pro"] is JsonValue p && p.TryGetValue(out bool on) && on;
                return (200, new JsonObject { ["data"] = new JsonObject { ["pro"] = pro } }, null);
            case ("PUT", "/stub/connections"):
                if (server is null || account is null || Str(body, "status") is not ("pending" or "bound" or "ignored" or "disconnected"))
                    return Error(400, "bad_request", "brokerServer, brokerAccount and a status of pending, bound, ignored or disconnected are needed");
                var set = Find(server, account);
                set.Status = Str(body, "status")!;
                set.AccountName = Str(body, "accountName");
                set.BackfillFrom = Str(body, "backfillFrom");
                return Data(Describe(set));
            case ("POST", "/v1/ingest/heartbeat" or "/v1/ingest/trades"):
                break;
            default:
                return Error(404, "not_found", $"no {method} {path}");
        }

        if (auth != "Bearer " + key) return Error(401, "unauthorized", "API key rejected");
        var now = DateTime.UtcNow;
        while (recent.Count > 0 && recent.Peek() <= now.AddMinutes(-1)) recent.Dequeue();
        if (recent.Count >= rate)
        {
            var wait = Math.Max(1, (int)Math.Ceiling((recent.Peek().AddMinutes(1) - now).TotalSeconds));
            return Error(429, "rate_limited", "too many requests", wait);
        }
        recent.Enqueue(now);
        if (server is null || account is null) return Error(400, "bad_request", "a JSON body with brokerServer and brokerAccount is needed");

        var c = Find(server, account);
        if (path.EndsWith("/heartbeat", StringComparison.Ordinal))
            return Data(pro ? Describe(c) : new JsonObject { ["connectionStatus"] = "plan_required" });
        if (!pro) return Error(402, "plan_required", "QuaviDor Pro is needed to sync trades");
        if (c.Status != "bound") return Error(409, "not_bound", $"this account is {c.Status} in Settings → Connections");

        var results = new JsonArray();
        foreach (var item in body!["items"] as JsonArray ?? [])
            results.Add(Ingest(c, item as JsonObject));
        if (body["backfillComplete"] is JsonValue b && b.TryGetValue(out bool complete) && complete) c.BackfillFrom = null;
        return Data(new JsonObject { ["results"] = results });
    }

    /// <summary>Keeps one fill; a round trip back to a flat position in the symbol is a trade.</summary>
    private static JsonObject Ingest(Connection c, JsonObject? item)
    {
        var (fillId, symbol, side) = (Str(item, "fillId"), Str(item, "symbol"), Str(item, "side"));
        var quantity = item?["quantity"] is JsonValue q && q.TryGetValue(out double qv) ? qv : double.NaN;
        var price = item?["price"] is JsonValue pr && pr.TryGetValue(out double pv) ? pv : double.NaN;
        var error = fillId is null ? "fillId is missing"
            : symbol is null ? "symbol is missing"
            : side is not ("BUY" or "SELL") ? "side must be BUY or SELL"
            : Str(item, "time") is null ? "time is missing"
            : !(quantity > 0) ? "quantity must be positive"
            : !(price > 0) ? "price must be positive"
            : null;
        var result = new JsonObject { ["ref"] = Str(item, "ref") };
        if (error is not null)
        {
            result["status"] = "rejected";
            result["error"] = error;
        }
        else if (!c.FillIds.Add(fillId!))
        {
            result["status"] = "duplicate";
        }
        else
        {
            var position = c.Positions.GetValueOrDefault(symbol!) + (side == "BUY" ? quantity : -quantity);
            c.Positions[symbol!] = Math.Abs(position) < 1e-9 ? 0 : position;
            result["status"] = c.Positions[symbol!] == 0 ? "created" : "open";
        }
        return result;
    }

    private Connection Find(string server, string account)
    {
        // an account is pending the first time it is heard of.
        var id = server + "|" + account;
        if (!connections.TryGetValue(id, out var c)) connections[id] = c = new Connection();
        return c;
    }

    private static JsonObject Describe(Connection c)
    {
        var data = new JsonObject { ["connectionStatus"] = c.Status };
        if (c.AccountName is not null) data["accountName"] = c.AccountName;
        if (c.BackfillFrom is not null) data["backfillFrom"] = c.BackfillFrom;
        return data;
    }

    private static (int, JsonObject, int?) Data(JsonObject data) => (200, new JsonObject { ["data"] = data }, null);

    private static (int, JsonObject, int?) Error(int status, string code, string message, int? retryAfter = null) =>
        (status, new JsonObject { ["errorCode"] = code, ["message"] = message }, retryAfter);

    private static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
}
