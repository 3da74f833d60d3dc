/*
 * Runs one sync pass per tick. TickAsync lists accounts from the trade source and, for each, posts
 * a heartbeat through SendAsync, which retries on 429. The heartbeat's connectionStatus decides
 * the next step: any status except "bound" only logs a line, while "bound" hands off to
 * SendFillsAsync with the server's backfillFrom value. Tally turns each trades response into
 * lifetime counts. Every message goes through Say, which keeps the last signature per key in
 * lastText so that a line repeating the previous one for its key is dropped.
 */
namespace FendaZo.Logic;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Finds connected accounts, asks whether each one is bound, and while it is, sends its fills.
/// Every collaborator is injectable, so the tests drive it with a scripted api and a scripted
/// trade source.
/// </summary>
public sealed partial class SyncEngine
{
    /// <summary>At most ten years back.</summary>
    public const int MaxBackfillDays = 3650;

    /// <summary>Seven calendar days per history window.</summary>
    public const int WindowDays = 7;

    private readonly IQuaviDorApi api;
    private readonly ITradeSource source;
    private readonly Func<DateTime> utcNow;
    private readonly Action<string, bool> log;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Last logged signature per key: an account's Key, "*" for the no-accounts message, or Key
    /// plus "|rejected" for fill rejections.
    /// </summary>
    private readonly Dictionary<string, string> lastText = [];

    // On a 429 the server says when to come back; wait that long, but never longer than this.
    private const int MaxRetryAfterSec = 120;

    public const string KeyRejected = "API key rejected; paste a key from Settings → Connections";

    public const string PlanRequired = "Sync paused: QuaviDor Pro needed";

    /// <summary>Lifetime tallies since this instance started; the diagnostics report reads them.</summary>
    public SyncTotals Totals { get; } = new();

    public SyncEngine(
        IQuaviDorApi api,
        ITradeSource source,
        Func<DateTime>? utcNow = null,
        Action<string, bool>? log = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.api = api;
        this.source = source;
        // Each missing collaborator falls back to the real clock, a no-op log, or Task.Delay.
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.log = log ?? ((_, _) => { });
        this.delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    /// <summary>
    /// A bad response for one account logs and moves on. A 401 means the key is wrong for every
    /// account, so the tick stops there.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        var accounts = source.Accounts();
        // Uses the shared key "*", so this line is logged once and not again on every empty tick.
        if (accounts.Count == 0)
            Say("*", "No connected account yet. Connect a broker in Quantower.", error: false);
        foreach (var account in accounts)
        {
            ct.ThrowIfCancellationRequested();
            // A false result means the key was rejected (401); the accounts after this one are
            // skipped until the next tick.
            if (!await SyncAccountAsync(account, ct).ConfigureAwait(false)) return;
        }
    }

    /// <summary>false when the key is rejected (the caller stops ticking).</summary>
    private async Task<bool> SyncAccountAsync(AccountRef a, CancellationToken ct)
    {
        var heartbeat = await SendAsync("/ingest/heartbeat", Wire.Heartbeat(a), ct).ConfigureAwait(false);
        // Checked before Ok because a 401 ends the whole tick, whereas any other failure only ends
        // this account's pass.
        if (heartbeat.Status == 401) { Say(a.Key, KeyRejected, error: true); return false; }
        if (!heartbeat.Ok) { Failed(a, heartbeat); return true; }

        // Str yields null when the field is missing or not a string; StatusText then reports
        // `unexpected status ""`.
        var status = Str(heartbeat.Data, "connectionStatus");
        var accountName = Str(heartbeat.Data, "accountName");
        if (status != "bound") { Say(a.Key, StatusText(a, status, accountName), error: false); return true; }

        // Bound: send every fill.
        var backfillFrom = Str(heartbeat.Data, "backfillFrom");
        // SendFillsAsync's result is passed straight back as the continue-or-stop flag for
        // TickAsync.
        try { return await SendFillsAsync(a, accountName, backfillFrom, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The history read failed; log and retry next tick.
            Say(a.Key, $"{Label(a)}: could not read the trade history ({ex.Message}). Will retry.", error: true);
            return true;
        }
    }

    /// <summary>
    /// On a 429, wait as long as Retry-After says (60 seconds when it is absent, clamped to
    /// 1..MaxRetryAfterSec) and send again. Three sends in all; the last response is returned.
    /// </summary>
    private async Task<ApiResponse> SendAsync(string path, string body, CancellationToken ct)
    {
        ApiResponse? res = null;
        // Each 429, the third included, is followed by a wait; RetryAfterSec 300 waits 120 s, null
        // waits 60 s, 0 waits 1 s.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            res = await api.PostAsync(path, body, ct).ConfigureAwait(false);
            if (res.Status != 429) return res;
            await delay(TimeSpan.FromSeconds(
                Math.Clamp(res.RetryAfterSec ?? 60, 1, MaxRetryAfterSec)), ct).ConfigureAwait(false);
        }
        // The loop always runs at least once, so res is set here.
        return res!;
    }

    /// <summary>Per-entry counts.</summary>
    private void Tally(AccountRef a, ApiResponse res, int sent)
    {
        // Counted even when the response carries no results array.
        Totals.Sent += sent;
        // Without a data object holding a "results" array, only Sent changes.
        if (res.Data is not { } data || !data.TryGetProperty("results", out var results) ||
            results.ValueKind != JsonValueKind.Array) return;
        foreach (var entry in results.EnumerateArray())
        {
            // Statuses that match no case are not counted.
            switch (Str(entry, "status"))
            {
                case "created": Totals.Created++; break;
                case "duplicate": Totals.Duplicates++; break;
                case "open": Totals.Open++; break;
                case "orphan": Totals.Orphans++; break;
                case "held": Totals.Held++; break;
                case "deleted_earlier": Totals.DeletedEarlier++; break;
                case "rejected":
                    Totals.Rejected++;
                    // The separate key keeps rejection messages from replacing the account's
                    // status line; the same reason twice in a row is logged once.
                    Say(a.Key + "|rejected", $"{Label(a)}: QuaviDor rejected a fill: {Str(entry, "error") ?? "no reason given"}", error: true);
                    break;
            }
        }
    }

    private void Failed(AccountRef a, ApiResponse res)
    {
        // Checked first, since a network failure carries no meaningful status code.
        if (res.NetworkError) { Say(a.Key, "QuaviDor is unreachable. Will retry next minute.", error: true); return; }
        if (res.Status == 402) { Say(a.Key, PlanRequired, error: false); return; }
        if (res.Status == 429) { Say(a.Key, "QuaviDor is rate limiting this key. Will retry next minute.", error: true); return; }
        // TrimEnd drops the trailing spaces left when ErrorCode and Message are empty, giving e.g.
        // "srv A7: QuaviDor answered 500".
        Say(a.Key, $"{Label(a)}: QuaviDor answered {res.Status} {res.ErrorCode} {res.Message}".TrimEnd(), error: true);
    }

    /// <summary>What to say for an account's connection status.</summary>
    public string StatusText(AccountRef a, string? status, string? accountName) => status switch
    {
        "pending" => $"{Label(a)}: open QuaviDor → Settings → Connections to connect this account.",
        "ignored" => $"{Label(a)}: ignored in QuaviDor Settings → Connections; nothing is sent.",
        "disconnected" => $"{Label(a)}: disconnected in QuaviDor Settings → Connections; nothing is sent.",
        "plan_required" => PlanRequired,
        "bound" => Connected(a, accountName),
        _ => $"{Label(a)}: unexpected status \"{status}\" from QuaviDor.",
    };

    /// <summary>
    /// The signature leaves out Sent, Duplicates and the last sync time, so the line is logged
    /// again only when the account name or the created, orphan, held or rejected counts change.
    /// </summary>
    private void SayConnected(AccountRef a, string? accountName) =>
        Say(a.Key, Connected(a, accountName), error: false,
            signature: $"bound|{accountName}|{Totals.Created}|{Totals.Orphans}|{Totals.Held}|{Totals.Rejected}");

    /// <summary>The status line for a bound account, with the lifetime tallies.</summary>
    private string Connected(AccountRef a, string? accountName) =>
        $"{Label(a)}: syncing to {accountName ?? "QuaviDor"}. " +
        $"Sent {Totals.Sent}, created {Totals.Created}, duplicates {Totals.Duplicates}, " +
        $"last sync {Totals.LastSyncUtc?.ToString("HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? "none yet"}.";

    /// <summary>
    /// Server, then account id, e.g. "srv A7".
    /// </summary>
    private static string Label(AccountRef a) => $"{a.BrokerServer} {a.AccountId}";

    /// <summary>One line per state change, not per minute: only when the signature (by default the text) changes.</summary>
    private void Say(string key, string text, bool error, string? signature = null)
    {
        signature ??= text;
        // A missing key counts as a change, so the first message for a key is always logged.
        if (lastText.TryGetValue(key, out var previous) && previous == signature) return;
        lastText[key] = signature;
        log(text, error);
    }

    private static string? Str(JsonElement? el, string name) =>
        el is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static DateTime? ParseInstant(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
