/*
 * runs the sync as a platform strategy. OnRun checks the API key and URL, then takes a
 * session-wide named semaphore so only one copy runs. It then builds the HTTP client, trade source
 * and SyncEngine and starts a background loop that ticks the engine about once a minute. OnStop
 * cancels that loop, waits briefly for it, disposes what OnRun built and releases the semaphore;
 * every step is null-guarded, so it also works after an OnRun that returned early. The engine's
 * running totals are exposed as observable metrics.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradingPlatform.BusinessLayer;
using FendaZo.Logic;

namespace FendaZo;

public sealed class FendaZoStrategy : Strategy
{
    [InputParameter("QuaviDor API key", 0)]
    public string ApiKey { get; set; } = "";

    [InputParameter("QuaviDor URL", 1)]
    public string BaseUrl { get; set; } = "https://api.fillsync.example";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    private const string KeyPrefix = "tq_live_";

    // at most one FendaZo per quantower session: a second copy would run its own
    // loop with its own state, pushing inconsistent snapshots and fighting over
    // duplicate suppression. a named semaphore guards against that.
    private System.Threading.Semaphore instanceLock;

    private CancellationTokenSource cts;
    private Task loop;
    private HttpQuaviDorApi api;
    private QuantowerSource source;
    private SyncEngine engine;

    public FendaZoStrategy()
    {
        // monitors no feed of its own: connection-scoped strategies won't even load until you
        // pick a connection, and this one is deliberately both-at-once across connections.
        Name = "QuaviDor Sync";
        Description = "Sends your fills to QuaviDor (read-only, no orders). Needs a QuaviDor API key from Settings → Connections.";
    }

    /// <summary>
    /// an empty list ties the strategy to no connection; the source reads every connected account
    /// itself.
    /// </summary>
    public override string[] MonitoringConnectionsIds => Array.Empty<string>();

    protected override void OnRun()
    {
        var key = (ApiKey ?? "").Trim();
        // a key is accepted only if, after trimming, it begins with the prefix; nothing else about
        // its format is checked here.
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            Log("API key missing or wrong: paste a key starting with tq_live_ from QuaviDor Settings → Connections.", StrategyLoggingLevel.Error);
            return;
        }
        // only absolute http or https URLs pass; a relative path or another scheme stops the run
        // before anything is built.
        if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp))
        {
            Log("QuaviDor URL is not valid. Use https://api.fillsync.example.", StrategyLoggingLevel.Error);
            return;
        }

        // claim the lock before constructing anything this method owns: the loser
        // path must not leak an HttpClient or subscribe a second TradeAdded handler.
        instanceLock = new System.Threading.Semaphore(1, 1, @"Local\FendaZo-Quantower");
        // WaitOne(0) does not block: if another copy holds the single count, this run disposes its
        // handle and stops, leaving the fields null for OnStop.
        if (!instanceLock.WaitOne(0))
        {
            instanceLock.Dispose();
            instanceLock = null;
            Log("QuaviDor Sync is already running in this Quantower session; stop the other copy first.", StrategyLoggingLevel.Error);
            return;
        }

        api = new HttpQuaviDorApi(baseUri.ToString(), key);
        source = new QuantowerSource();
        engine = new SyncEngine(api, source, null,
            (text, error) => Log(text, error ? StrategyLoggingLevel.Error : StrategyLoggingLevel.Info));

        cts = new CancellationTokenSource();
        var token = cts.Token;

        // the engine, not the field, is captured: OnStop nulls the fields while
        // the loop may still be running.
        var run = engine;
        loop = Task.Run(() => RunAsync(run, token));
        Log("QuaviDor Sync 1.0.0 started.", StrategyLoggingLevel.Info);
    }

    protected override void OnStop()
    {
        cts?.Cancel();
        // waits at most five seconds for the loop to observe the cancellation; a fault surfaced by
        // Wait as AggregateException is ignored.
        try { loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        cts?.Dispose();
        cts = null;
        loop = null;

        source?.Dispose();
        source = null;
        api?.Dispose();
        api = null;
        engine = null;

        // Release runs only when this run won the semaphore, since the losing path sets the field
        // to null.
        instanceLock?.Release();
        instanceLock?.Dispose();
        instanceLock = null;

        base.OnStop();
    }

    protected override void OnInitializeMetrics(System.Diagnostics.Metrics.Meter meter)
    {
        base.OnInitializeMetrics(meter);
        // each callback reads the engine's totals when the meter is observed and reports 0 while
        // no engine exists, before OnRun or after OnStop.
        meter.CreateObservableCounter("fills-sent", () => engine?.Totals.Sent ?? 0, null, "Fills sent to QuaviDor");
        meter.CreateObservableCounter("trades-created", () => engine?.Totals.Created ?? 0, null, "Trades QuaviDor created");
        meter.CreateObservableCounter("fills-duplicate", () => engine?.Totals.Duplicates ?? 0, null, "Fills QuaviDor already had");
        meter.CreateObservableCounter("fills-open", () => engine?.Totals.Open ?? 0, null, "Fills stored while the position is still open");
        meter.CreateObservableCounter("fills-held", () => engine?.Totals.Held ?? 0, null, "Fills waiting in Needs review");
    }

    private async Task RunAsync(SyncEngine run, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await run.TickAsync(ct).ConfigureAwait(false);
                // the delay follows the tick, so the next tick starts about 60 seconds after the
                // previous one finished, not on a fixed clock.
                await Task.Delay(Interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // transport, parse and source failures. OnStop cancels the token and waits for this task,
                // so the catch must not swallow shutdown.
                Log("Sync error: " + ex.Message, StrategyLoggingLevel.Error);
                // after a failure the loop waits the same interval before retrying, so a
                // persistent error is logged about once a minute.
                try { await Task.Delay(Interval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
