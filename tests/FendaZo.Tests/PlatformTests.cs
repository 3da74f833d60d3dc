/*
 * The plug-in as the platform joins it: QuantowerSource over the platform stand-in, the sync
 * against the journal server stand-in, and FendaZoStrategy started, measured and stopped as the
 * platform does it. The platform's Core and the console are shared, so tests run one at a time.
 */
using System.Diagnostics.Metrics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using FendaZo.Logic;
using QuaviDor;
using TradingPlatform.BusinessLayer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaZo.Tests;

public class PlatformTests
{
    private const string Key = "tq_live_test";

    /// <summary>
    /// Each account gets INR as its currency and a connection carrying the vendor name and a
    /// connected or disconnected state, so one helper covers the account cases the source must
    /// accept or skip.
    /// </summary>
    private static Account NewAccount(string connectionId, string id, string vendor, bool connected = true) => new()
    {
        Id = id, ConnectionId = connectionId, AccountCurrency = new Currency { Name = "INR" },
        Connection = new Connection { VendorName = vendor, State = connected ? ConnectionState.Connected : ConnectionState.Disconnected },
    };

    /// <summary>
    /// The trade copies the account's connection id and references the account itself, so the
    /// source can match it to that account; price and futures symbol are fixed, since only id,
    /// time, side and quantity vary between tests.
    /// </summary>
    private static Trade NewTrade(Account account, string id, DateTime time, Side side = Side.Buy, double quantity = 1) => new()
    {
        ConnectionId = account.ConnectionId, Account = account, Id = id, Side = side, Quantity = quantity, Price = 100, DateTime = time,
        Symbol = new Symbol { Name = "ES", SymbolType = SymbolType.Futures },
    };

    private static IngestServer Server(out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}";
        return new IngestServer(port, Key, 60);
    }

    /// <summary>The test's own calls to the journal stand-in: Pro, and one bound account.</summary>
    private static async Task ProWithBound(string url, string brokerServer, string account, string? backfillFrom = null)
    {
        // Each PUT throws on a non-success status, so a failed setup fails the test here rather
        // than showing up later as wrong counts.
        using var http = new HttpClient();
        (await http.PutAsJsonAsync(url + "/stub/plan", new { pro = true })).EnsureSuccessStatusCode();
        (await http.PutAsJsonAsync(url + "/stub/connections", new { brokerServer, brokerAccount = account, status = "bound", accountName = "Main", backfillFrom })).EnsureSuccessStatusCode();
    }

    private static Dictionary<string, long> Metrics(Meter meter)
    {
        var values = new Dictionary<string, long>();
        // Only this test's meter is enabled, because other tests create their own meters in the
        // same process.
        using var listener = new MeterListener { InstrumentPublished = (i, l) => { if (i.Meter == meter) l.EnableMeasurementEvents(i); } };
        // A later measurement with the same instrument name overwrites the earlier one, so the
        // dictionary holds one value per instrument.
        listener.SetMeasurementEventCallback<long>((i, value, _, _) => values[i.Name] = value);
        listener.Start();
        // Observable instruments report only when polled, so this pulls their current values
        // before the listener is disposed on return.
        listener.RecordObservableInstruments();
        return values;
    }

    [Fact]
    public void ReadsThePlatform()
    {
        var now = DateTime.UtcNow;
        var main = NewAccount("src-c1", "S1", "Zerodha Kite");
        var other = NewAccount("src-c1", "S2", "Zerodha Kite");
        foreach (var a in new[] { main, other, NewAccount("src-c2", "S3", "Dhan", connected: false), NewAccount("src-c3", "", "Dhan"), NewAccount("src-c4", "S4", " ") })
            Core.Instance.AddAccount(a);
        // Of these four, History over the last seven days should return only h1: h-old is ten days
        // back, h-dead has zero quantity, and h-other belongs to S2.
        Core.Instance.AddTrade(NewTrade(main, "h1", now.AddDays(-2)));
        Core.Instance.AddTrade(NewTrade(main, "h-old", now.AddDays(-10)));
        Core.Instance.AddTrade(NewTrade(main, "h-dead", now.AddDays(-2), quantity: 0));
        Core.Instance.AddTrade(NewTrade(other, "h-other", now.AddDays(-2)));
        var source = new QuantowerSource();

        // Core is shared by every test, so only the accounts this test added, with the src-
        // prefix, are compared.
        var accounts = source.Accounts().Where(a => a.ConnectionId.StartsWith("src-")).ToList();
        // Only S1 and S2 are expected: S3 is disconnected, the account with an empty id is
        // dropped, and so is S4 with its blank vendor.
        Assert.Equal([new AccountRef("src-c1", "S1", "zerodha", "Zerodha Kite", "INR"), new AccountRef("src-c1", "S2", "zerodha", "Zerodha Kite", "INR")], accounts);
        Assert.Equal(["h1"], source.History(accounts[0], now.AddDays(-7), now).Select(f => f.FillId));

        // live fills: one entry per fill, eight days kept, per account, and none after Dispose.
        Core.Instance.DeliverTrade(NewTrade(main, "l1", now));
        // Delivering l1 a second time must not add a second entry.
        Core.Instance.DeliverTrade(NewTrade(main, "l1", now));
        // Nine days old, outside the eight days kept.
        Core.Instance.DeliverTrade(NewTrade(main, "l-old", now.AddDays(-9)));
        Core.Instance.DeliverTrade(NewTrade(other, "l-other", now));
        source.Dispose();
        Core.Instance.DeliverTrade(NewTrade(main, "l-after", now));
        // Fills gathered before Dispose are still readable afterwards, but l-after, delivered
        // after it, is not.
        Assert.Equal(["l1"], source.Live(accounts[0]).Select(f => f.FillId));
    }

    [Fact]
    public async Task TheJournalTakesFillsOnceAndCountsRepeatsAsDuplicates()
    {
        using var server = Server(out var url);
        // A backfill start thirty days back makes the first pass include j1, which is twenty days
        // old.
        await ProWithBound(url, "upstox", "J-1", DateTime.UtcNow.AddDays(-30).ToString("O"));
        var account = NewAccount("journal-c1", "J-1", "Upstox");
        Core.Instance.AddAccount(account);
        Core.Instance.AddTrade(NewTrade(account, "j1", DateTime.UtcNow.AddDays(-20), Side.Buy, 2));
        Core.Instance.AddTrade(NewTrade(account, "j2", DateTime.UtcNow.AddDays(-3), Side.Sell, 2));
        Core.Instance.AddTrade(NewTrade(account, "j3", DateTime.UtcNow.AddDays(-1)));
        using var api = new HttpQuaviDorApi(url, Key);
        using var source = new QuantowerSource();
        var engine = new SyncEngine(api, source);

        await engine.TickAsync(CancellationToken.None);
        Assert.Equal((3L, 1L, 2L, 0L), (engine.Totals.Sent, engine.Totals.Created, engine.Totals.Open, engine.Totals.Duplicates));
        // the completed backfill cleared backfillFrom: the next pass covers the last seven days.
        await engine.TickAsync(CancellationToken.None);
        // Only j2 and j3 fall inside seven days, so the second pass sends them again: Sent goes
        // from 3 to 5 and Duplicates from 0 to 2, while j1 is not resent.
        Assert.Equal((5L, 1L, 2L, 2L), (engine.Totals.Sent, engine.Totals.Created, engine.Totals.Open, engine.Totals.Duplicates));
    }

    [Fact]
    public async Task RunsMeasuresAndStopsAsThePlatformDoes()
    {
        using var server = Server(out var url);
        await ProWithBound(url, "dhan", "E2E-1");
        var account = NewAccount("e2e-c1", "E2E-1", "Dhan");
        Core.Instance.AddAccount(account);
        Core.Instance.AddTrade(NewTrade(account, "e1", DateTime.UtcNow.AddDays(-1)));
        Core.Instance.AddTrade(NewTrade(account, "e2", DateTime.UtcNow.AddHours(-1), Side.Sell));
        using var meter = new Meter("e2e");
        var strategy = new FendaZoStrategy { ApiKey = Key, BaseUrl = url };

        strategy.Run(meter);
        try
        {
            // the first tick runs at once.
            for (var i = 0; i < 100 && Metrics(meter)["fills-sent"] < 2; i++) await Task.Delay(100);
            var metrics = Metrics(meter);
            Assert.Equal((2L, 1L, 0L, 1L, 0L), (metrics["fills-sent"], metrics["trades-created"], metrics["fills-duplicate"], metrics["fills-open"], metrics["fills-held"]));
        }
        finally
        {
            // Stopping in finally frees the one-copy-per-session slot, which the last test shows
            // blocks a second start, even when an assert fails.
            strategy.Stop();
        }
        // The expected zero shows the sent count reads back as zero once the strategy has stopped.
        Assert.Equal(0L, Metrics(meter)["fills-sent"]);
    }

    [Fact]
    public void StartsOnlyWithAGoodKeyAndUrlAndOneCopyAtATime()
    {
        using var server = Server(out var url);
        var console = Console.Out;
        var output = new StringWriter();
        // Synchronized because the strategy may write from threads other than the test's.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            // Three refused setups: a key without the tq_live_ prefix, the right key padded with
            // spaces together with a relative URL, and an ftp URL. The expected output gives one
            // key error and two URL errors, so the padded key passes its check and the relative
            // URL is what stops it.
            foreach (var (key, address) in new[] { ("tq_test_1", url), (" " + Key + " ", "/v1"), (Key, "ftp://127.0.0.1") })
            {
                var refused = new FendaZoStrategy { ApiKey = key, BaseUrl = address };
                refused.Run(new Meter("refused"));
                refused.Stop();
            }
            var first = new FendaZoStrategy { ApiKey = Key, BaseUrl = url };
            var second = new FendaZoStrategy { ApiKey = Key, BaseUrl = url };
            first.Run(new Meter("first"));
            // Refused while first is running, which gives the already-running error.
            second.Run(new Meter("second"));
            first.Stop();
            // Accepted once first has stopped, which gives the second started line.
            second.Run(new Meter("second"));
            second.Stop();
        }
        finally
        {
            Console.SetOut(console);
        }
        // Trim also strips a trailing carriage return left by the split on newline, and the filter
        // keeps only error and start lines, in the order they were written.
        var lines = output.ToString().Split('\n').Where(l => l.Contains("[Error]") || l.Contains("started.")).Select(l => l.Trim()).ToList();
        Assert.Equal([
            "QuaviDor Sync [Error] API key missing or wrong: paste a key starting with tq_live_ from QuaviDor Settings → Connections.",
            "QuaviDor Sync [Error] QuaviDor URL is not valid. Use https://api.fillsync.example.",
            "QuaviDor Sync [Error] QuaviDor URL is not valid. Use https://api.fillsync.example.",
            "QuaviDor Sync [Info] QuaviDor Sync 1.0.0 started.",
            "QuaviDor Sync [Error] QuaviDor Sync is already running in this Quantower session; stop the other copy first.",
            "QuaviDor Sync [Info] QuaviDor Sync 1.0.0 started.",
        ], lines);
    }
}
