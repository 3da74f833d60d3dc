/*
 * SyncEngine driven by a scripted api and a scripted trade source: heartbeat statuses, the fill
 * pass over history windows, retries on 429 and the error paths that end a pass or a tick.
 */
using System.Text.Json;
using FendaZo.Logic;

namespace FendaZo.Tests;

/// <summary>
/// Runs SyncEngine.TickAsync against an in-memory api and trade source, then checks the requests it
/// made, the totals it kept and the lines it logged; nothing touches the network or waits in real
/// time.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// The engine's clock always returns this instant, so every window bound and fill time in the
    /// asserts is exact; the cutoff it derives is one minute earlier, 11:59:00 UTC.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 16, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Stands in for the journal client: each post is recorded with its parsed body, then answered
    /// by the given function from path and body, so a test can script replies per endpoint or per
    /// account.
    /// </summary>
    private sealed class Api(Func<string, JsonElement, ApiResponse> answer) : IQuaviDorApi
    {
        public readonly List<(string Path, JsonElement Body)> Calls = [];

        public Task<ApiResponse> PostAsync(string path, string json, CancellationToken ct)
        {
            var body = JsonDocument.Parse(json).RootElement;
            Calls.Add((path, body));
            return Task.FromResult(answer(path, body));
        }

        /// <summary>
        /// Only the trade request bodies, in the order the engine sent them; heartbeats are
        /// filtered out.
        /// </summary>
        public List<JsonElement> Trades => Calls.Where(c => c.Path == "/ingest/trades").Select(c => c.Body).ToList();
    }

    /// <summary>
    /// Returns the same history and live lists for every account, so two accounts in one test see
    /// the same fills.
    /// </summary>
    private sealed class Source(List<AccountRef> accounts, List<FillItem> history, List<FillItem> live) : ITradeSource
    {
        public readonly List<(DateTime From, DateTime To)> Reads = [];

        public IReadOnlyList<AccountRef> Accounts() => accounts;

        public IReadOnlyList<FillItem> History(AccountRef account, DateTime fromUtc, DateTime toUtc)
        {
            Reads.Add((fromUtc, toUtc));
            // Both ends are inclusive, so a fill exactly on a window boundary comes back from two
            // adjacent reads; the engine's sent set is what keeps it to one send.
            return history.Where(f => f.TimeUtc >= fromUtc && f.TimeUtc <= toUtc).ToList();
        }

        public IReadOnlyList<FillItem> Live(AccountRef account) => live;
    }

    /// <summary>
    /// Every account shares connection c1 and the same broker fields; only the id varies, and tests
    /// that script per account switch on it as brokerAccount.
    /// </summary>
    private static AccountRef Account(string id) => new("c1", id, "zerodha", "Zerodha", "INR");

    /// <summary>
    /// Scripted replies go through the client's own Parse, so statuses, bodies and Retry-After
    /// reach the engine in the shape real responses would have.
    /// </summary>
    private static ApiResponse Reply(int status, string body, int? retryAfter = null) => HttpQuaviDorApi.Parse(status, body, retryAfter);

    /// <summary>
    /// A bound heartbeat with the account name Main; with a null backfillFrom the second test shows
    /// the pass starting seven days back.
    /// </summary>
    private static ApiResponse Bound(string? backfillFrom) =>
        Reply(200, JsonSerializer.Serialize(new { data = new { connectionStatus = "bound", accountName = "Main", backfillFrom } }));

    /// <summary>Each item of a trades request comes back with the status its ref names, e.g. "created-1".</summary>
    private static ApiResponse Results(JsonElement body) =>
        Reply(200, JsonSerializer.Serialize(new { data = new { results = body.GetProperty("items").EnumerateArray()
            .Select(i => new { status = i.GetProperty("ref").GetString()!.Split('-')[0], error = "bad side" }) } }));

    /// <summary>
    /// Ref and FillId are the same id, so the part before the hyphen is the status Results echoes
    /// back for it, e.g. "open-old" comes back open.
    /// </summary>
    private static FillItem Fill(string id, TimeSpan ago) => new() { Ref = id, FillId = id, Symbol = "ES", TimeUtc = Now - ago };

    /// <summary>
    /// The wait delegate records the delay and completes at once, so a retry after 429 costs no
    /// time; log lines are prefixed "E " for errors and "I " otherwise.
    /// </summary>
    private static (SyncEngine Engine, List<string> Log, List<TimeSpan> Waits) Engine(Api api, ITradeSource source)
    {
        var (log, waits) = (new List<string>(), new List<TimeSpan>());
        var engine = new SyncEngine(api, source, () => Now, (text, error) => log.Add((error ? "E " : "I ") + text),
            (wait, _) => { waits.Add(wait); return Task.CompletedTask; });
        return (engine, log, waits);
    }

    [Fact]
    public async Task SendsABoundAccountsFillsWindowByWindow()
    {
        // With windows starting twenty days back, open-old is in the first, created-edge sits
        // exactly on the thirteen-day boundary, duplicate-mid is in the second, held-new in the
        // third, and open-young, thirty seconds old, is past the cutoff and never sent.
        var history = new List<FillItem>
        {
            Fill("open-old", TimeSpan.FromDays(19)), Fill("created-edge", TimeSpan.FromDays(13)),
            Fill("duplicate-mid", TimeSpan.FromDays(10)), Fill("held-new", TimeSpan.FromDays(2)),
            Fill("open-young", TimeSpan.FromSeconds(30)),
        };
        // held-new is in both lists but is sent once; created-live exists only live and is picked
        // up because each window's selection takes in live fills within its bounds.
        var live = new List<FillItem> { Fill("created-live", TimeSpan.FromDays(1)), Fill("held-new", TimeSpan.FromDays(2)) };
        // backfillFrom twenty days back gives seven-day windows of −20 d to −13 d, −13 d to −6 d,
        // and −6 d to the cutoff.
        var api = new Api((path, body) => path == "/ingest/heartbeat" ? Bound((Now - TimeSpan.FromDays(20)).ToString("O")) : Results(body));
        var (engine, log, _) = Engine(api, new Source([Account("A7")], history, live));

        await engine.TickAsync(CancellationToken.None);

        var trades = api.Trades;
        // Each window fits one page, and pages go out one behind: the first window's page is
        // posted when the second's is ready, and the third's goes last as the closing request,
        // hence three.
        Assert.Equal(3, trades.Count);
        Assert.Equal(["open-old", "created-edge", "duplicate-mid", "held-new", "created-live"],
            trades.SelectMany(t => t.GetProperty("items").EnumerateArray()).Select(i => i.GetProperty("fillId").GetString()));
        Assert.Equal([false, false, true], trades.Select(t => t.GetProperty("backfillComplete").GetBoolean()));
        // Sent counts all five items; the rest follow the echoed statuses: two created, one
        // duplicate, one open, one held.
        Assert.Equal((5, 2, 1, 1, 1), ((int)engine.Totals.Sent, (int)engine.Totals.Created, (int)engine.Totals.Duplicates, (int)engine.Totals.Open, (int)engine.Totals.Held));
        Assert.Equal(Now, engine.Totals.LastSyncUtc);
        Assert.Equal(["I zerodha A7: syncing to Main. Sent 5, created 2, duplicates 1, last sync 12:00:00 UTC."], log);
    }

    [Fact]
    public async Task ThePassStartsWhereItMustAndAlwaysEndsComplete()
    {
        var api = new Api((path, body) => path == "/ingest/heartbeat" ? Bound(null) : Results(body));
        var source = new Source([Account("A7")], [], []);
        await Engine(api, source).Engine.TickAsync(CancellationToken.None);
        // no backfillFrom: the last seven days up to a minute ago, and one empty closing request.
        Assert.Equal([(Now.AddDays(-7), Now.AddMinutes(-1))], source.Reads);
        // With no fills no page is ever pending, so the closing request goes out alone with zero
        // items and backfillComplete true.
        var only = Assert.Single(api.Trades);
        Assert.Equal((0, true), (only.GetProperty("items").GetArrayLength(), only.GetProperty("backfillComplete").GetBoolean()));

        // A backfillFrom far older than MaxBackfillDays is pulled forward to that limit.
        api = new Api((path, body) => path == "/ingest/heartbeat" ? Bound("1990-01-01T00:00:00Z") : Results(body));
        source = new Source([Account("A7")], [], []);
        await Engine(api, source).Engine.TickAsync(CancellationToken.None);
        Assert.Equal(Now.AddDays(-SyncEngine.MaxBackfillDays), source.Reads[0].From);
        // The many empty windows add no requests, because an empty list yields no pages; only the
        // closing request is sent.
        Assert.Single(api.Trades);
    }

    [Fact]
    public async Task SaysEachAccountsStatusOnlyWhenItChanges()
    {
        string[] statuses = ["pending", "ignored", "disconnected", "plan_required", "weird"];
        // Five accounts answer 200 with these statuses, one of them unknown to the engine; four
        // more get a 402, a 429 with Retry-After 300, a 500 and a network error of status 0.
        var accounts = statuses.Select(Account).Concat(new[] { "402", "429", "500", "net" }.Select(Account)).ToList();
        var api = new Api((_, body) => body.GetProperty("brokerAccount").GetString() switch
        {
            "402" => Reply(402, """{"errorCode":"plan_required"}"""),
            "429" => Reply(429, "{}", 300),
            "500" => Reply(500, """{"errorCode":"boom","message":"down"}"""),
            "net" => new ApiResponse(0, null, "refused", null, null, NetworkError: true),
            var s => Reply(200, JsonSerializer.Serialize(new { data = new { connectionStatus = s } })),
        });
        var (engine, log, waits) = Engine(api, new Source(accounts, [], []));

        await engine.TickAsync(CancellationToken.None);
        await engine.TickAsync(CancellationToken.None);

        // Two ticks ran, yet each account's line appears once; a 402 gives the same line as the
        // plan_required status.
        Assert.Equal([
            "I zerodha pending: open QuaviDor → Settings → Connections to connect this account.",
            "I zerodha ignored: ignored in QuaviDor Settings → Connections; nothing is sent.",
            "I zerodha disconnected: disconnected in QuaviDor Settings → Connections; nothing is sent.",
            "I " + SyncEngine.PlanRequired,
            "I zerodha weird: unexpected status \"weird\" from QuaviDor.",
            "I " + SyncEngine.PlanRequired,
            "E QuaviDor is rate limiting this key. Will retry next minute.",
            "E zerodha 500: QuaviDor answered 500 boom down",
            "E QuaviDor is unreachable. Will retry next minute.",
        ], log);
        // three sends on 429 each tick, each followed by the clamped Retry-After wait.
        Assert.Equal(6, api.Calls.Count(c => c.Body.GetProperty("brokerAccount").GetString() == "429"));
        // Every recorded wait is 120 seconds, though the server asked for 300.
        Assert.All(waits, w => Assert.Equal(TimeSpan.FromSeconds(120), w));
        // No account is bound, so no trade request is made.
        Assert.Empty(api.Trades);
    }

    [Fact]
    public async Task RetriesARateLimitedSendAfterTheDelayItWasGiven()
    {
        // The first 429 has no Retry-After and the second asks for 0; a fourth heartbeat would
        // find the queue empty and Dequeue would throw, so the heartbeat stops after three tries.
        var replies = new Queue<ApiResponse>([Reply(429, "{}", null), Reply(429, "{}", 0), Bound(null)]);
        var api = new Api((path, body) => path == "/ingest/heartbeat" ? replies.Dequeue() : Results(body));
        var (engine, _, waits) = Engine(api, new Source([Account("A7")], [], []));
        await engine.TickAsync(CancellationToken.None);
        // A missing delay waits 60 seconds and a zero delay is raised to 1 second.
        Assert.Equal([TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(1)], waits);
        Assert.Single(api.Trades);
    }

    [Fact]
    public async Task ARejectedKeyStopsTheTickAndOtherFailuresEndOnlyTheAccount()
    {
        // trades answer 401 for A1; A2 is never asked.
        var api = new Api((path, body) => path == "/ingest/heartbeat" ? Bound(null) : Reply(401, "{}"));
        // One fill a day old gives A1 a page, and posting it gets 401.
        var (engine, log, _) = Engine(api, new Source([Account("A1"), Account("A2")], [Fill("open-1", TimeSpan.FromDays(1))], []));
        await engine.TickAsync(CancellationToken.None);
        Assert.Equal(["E " + SyncEngine.KeyRejected], log);
        Assert.DoesNotContain(api.Calls, c => c.Body.GetProperty("brokerAccount").GetString() == "A2");

        // a failed page ends A1's pass before its closing request; a broken history read is logged;
        // the tick goes on to the next account either way.
        var many = Enumerable.Range(0, 150).Select(i => Fill($"open-{i}", TimeSpan.FromDays(1))).ToList();
        // 150 fills inside the single seven-day window make pages of 100 and 50.
        var broken = new Source([Account("A1"), Account("A2")], many, []);
        api = new Api((path, body) => path == "/ingest/heartbeat" ? Bound(null) : Reply(500, """{"errorCode":"boom","message":"down"}"""));
        (engine, log, _) = Engine(api, broken);
        await engine.TickAsync(CancellationToken.None);
        // For each account the 100-fill page is posted once the 50-fill page exists and gets 500,
        // which ends that account's pass; the 50-fill page and the closing request never go out,
        // so two requests, neither flagged complete.
        Assert.Equal(2, api.Trades.Count);
        Assert.All(api.Trades, t => Assert.False(t.GetProperty("backfillComplete").GetBoolean()));
        Assert.Equal(["E zerodha A1: QuaviDor answered 500 boom down", "E zerodha A2: QuaviDor answered 500 boom down"], log);

        // History throws on the first window read, before any page exists, so no trade request is
        // made and the exception's message shows up in one logged error.
        var throwing = new ThrowingSource();
        (engine, log, _) = Engine(new Api((_, _) => Bound(null)), throwing);
        await engine.TickAsync(CancellationToken.None);
        Assert.Equal(["E zerodha A1: could not read the trade history (gone). Will retry."], log);
    }

    [Fact]
    public async Task CountsResultsAndLogsRejectionsOnce()
    {
        var api = new Api((path, body) => path == "/ingest/heartbeat" ? Bound(null) : Results(body));
        var (engine, log, _) = Engine(api, new Source([Account("A7")], [Fill("rejected-1", TimeSpan.FromDays(1)), Fill("rejected-2", TimeSpan.FromDays(1)), Fill("orphan-3", TimeSpan.FromDays(1))], []));
        await engine.TickAsync(CancellationToken.None);
        // Results answers with each ref's prefix as status and the error "bad side" on every item,
        // so two rejections and one orphan are counted.
        Assert.Equal((2, 1), ((int)engine.Totals.Rejected, (int)engine.Totals.Orphans));
        // The rejection is logged once although two fills were rejected.
        Assert.Equal("E zerodha A7: QuaviDor rejected a fill: bad side", Assert.Single(log, l => l.StartsWith("E ")));

        // With no accounts, two ticks log the no-account line once.
        var empty = Engine(new Api((_, _) => Bound(null)), new Source([], [], []));
        await empty.Engine.TickAsync(CancellationToken.None);
        await empty.Engine.TickAsync(CancellationToken.None);
        Assert.Equal(["I No connected account yet. Connect a broker in Quantower."], empty.Log);
    }

    /// <summary>
    /// Its history read always throws an IOException with the message "gone"; the live read returns
    /// nothing.
    /// </summary>
    private sealed class ThrowingSource : ITradeSource
    {
        public IReadOnlyList<AccountRef> Accounts() => [Account("A1")];
        public IReadOnlyList<FillItem> History(AccountRef account, DateTime fromUtc, DateTime toUtc) => throw new IOException("gone");
        public IReadOnlyList<FillItem> Live(AccountRef account) => [];
    }
}
