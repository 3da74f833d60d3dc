/*
 * Sends one bound account's fills. The pass starts at the server's backfillFrom (else WindowDays
 * back, never more than MaxBackfillDays back) and walks to one minute ago in WindowDays windows,
 * each reading the history and merging it with the live fills. Pages go out one behind, so the
 * last request of the pass is the one flagged backfillComplete; it goes out empty when the last
 * window held nothing.
 */
namespace FendaZo.Logic;

public sealed partial class SyncEngine
{
    /// <summary>false when the key is rejected (the caller stops ticking).</summary>
    private async Task<bool> SendFillsAsync(AccountRef a, string? accountName, string? backfillFrom, CancellationToken ct)
    {
        var now = utcNow();
        // Fills younger than a minute wait for the next tick.
        var cutoff = now.AddSeconds(-FillSelection.MinAgeSeconds);
        var start = ParseInstant(backfillFrom) ?? now.AddDays(-WindowDays);
        if (start < now.AddDays(-MaxBackfillDays)) start = now.AddDays(-MaxBackfillDays);

        var live = source.Live(a);
        // Select is inclusive at both ends, so a fill on a window boundary is seen twice.
        var sent = new HashSet<string>();
        List<FillItem> pending = [];
        for (var from = start; from < cutoff; from = from.AddDays(WindowDays))
        {
            var to = from.AddDays(WindowDays);
            if (to > cutoff) to = cutoff;
            var fills = FillSelection.Select(source.History(a, from, to), live, from, to).Where(f => sent.Add(f.FillId)).ToList();
            foreach (var page in FillSelection.Pages(fills))
            {
                if (pending.Count > 0 && await PostTradesAsync(a, pending, false, ct).ConfigureAwait(false) is { } stop) return stop;
                pending = page;
            }
        }
        if (await PostTradesAsync(a, pending, true, ct).ConfigureAwait(false) is { } last) return last;

        Totals.LastSyncUtc = now;
        SayConnected(a, accountName);
        return true;
    }

    /// <summary>null when the page went through; else the result that ends the account's pass.</summary>
    private async Task<bool?> PostTradesAsync(AccountRef a, List<FillItem> page, bool backfillComplete, CancellationToken ct)
    {
        var res = await SendAsync("/ingest/trades", Wire.Trades(a, page, backfillComplete), ct).ConfigureAwait(false);
        if (res.Status == 401) { Say(a.Key, KeyRejected, error: true); return false; }
        if (!res.Ok) { Failed(a, res); return true; }
        Tally(a, res, page.Count);
        return null;
    }
}
