/*
 * Defines the data shapes the sync passes around: FillItem is one fill serialized into the trades
 * request, AccountRef names one broker account and supplies the key that keeps each account's log
 * state apart, and SyncTotals holds the counters SyncEngine adds to and prints.
 */
namespace FendaZo.Logic;

using System.Text.Json.Serialization;

/// <summary>
/// One fill as QuaviDor's /ingest/trades expects it. Kind defaults to "fill"; Ref, FillId, Symbol,
/// Side and Time default to empty. Values left null are omitted from the JSON.
/// </summary>
public sealed record FillItem
{
    public string Kind { get; init; } = "fill";
    public string Ref { get; init; } = "";
    public string FillId { get; init; } = "";
    public string? OrderId { get; init; }
    public string Symbol { get; init; } = "";
    public string? Exchange { get; init; }
    public string Side { get; init; } = "";
    public double Quantity { get; init; }
    public double Price { get; init; }
    public string Time { get; init; } = "";
    public double? Fee { get; init; }
    public string? AssetClass { get; init; }
    public double? ContractMultiplier { get; init; }
    public string? Underlying { get; init; }
    public string? OptionType { get; init; }
    public double? Strike { get; init; }
    public string? Expiry { get; init; }

    /// <summary>
    /// Kept out of the JSON, so it travels with the item inside the add-on but never reaches the
    /// server; Time is the string that is sent.
    /// </summary>
    [JsonIgnore]
    public DateTime TimeUtc { get; init; } = default;
}

/// <summary>
/// One account as QuaviDor sees it. Key identifies one sync — a second connected account
/// syncs independently.
/// </summary>
public sealed record AccountRef(string ConnectionId, string AccountId, string BrokerServer, string BrokerName, string Currency)
{
    /// <summary>
    /// Joins the two ids with a bar, so connection "c1" and account "A7" give "c1|A7"; SyncEngine
    /// uses this as the key for its log-line memory.
    /// </summary>
    public string Key => ConnectionId + "|" + AccountId;
}

/// <summary>Lifetime tallies since Start, for the diagnostics report.</summary>
public sealed class SyncTotals
{
    /// <summary>
    /// Plain fields that SyncEngine.Tally increments; Sent counts items posted, the others count
    /// per-entry statuses from the server's results.
    /// </summary>
    public long Sent;
    public long Created;
    public long Duplicates;
    public long Open;
    public long Orphans;
    public long Held;
    public long Rejected;
    public long DeletedEarlier;
    /// <summary>
    /// Stays null until a sync time is recorded; the status line then prints "none yet".
    /// </summary>
    public DateTime? LastSyncUtc;
}
