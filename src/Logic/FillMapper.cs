/*
 * Normalizes one raw broker fill into a sync item, or drops it as a dead row. ToItem rejects bad
 * rows, converts the time to UTC, sanitizes the lot size and picks an id. It then fills each field
 * through stateless helpers that can also be called on their own. Multiplier expects the sanitized
 * lot that ToItem passes in.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace FendaZo.Logic;

/// <summary>
/// Maps one broker-SDK fill record into the sync fill contract.
///
/// Quantity is sent in instrument units: Quantity × LotSize, with a missing or invalid
/// lot size taken as 1. The contract multiplier is derived, not copied: when a fill carries
/// its fill-time tick economics (TickQuoted, TickCost > 0 and TickSize > 0),
/// ContractMultiplier = round(TickCost/TickSize/lotsize, 8). Any other shape, or a
/// multiplier of ~1.0, resolves to null and the optional key is omitted.
/// </summary>
public static class FillMapper
{
    /// <summary>Raw fill → wire item, or null for dead rows (nonpositive qty/price/empty symbol).</summary>
    public static FillItem? ToItem(RawFill f)
    {
        // The negated comparisons also reject NaN, since NaN > 0 is false.
        if (!(f.Quantity > 0) || !(f.Price > 0) || string.IsNullOrWhiteSpace(f.SymbolName)) return null;

        // UTC conversion comes first because both the synthetic id and the Iso string read the
        // converted value.
        DateTime t = ToUtc(f.Time);
        // NaN fails the > 0 test, so NaN, zero, negative and infinite lot sizes all fall back to
        // 1. This same lot feeds both the quantity scaling and the multiplier.
        double lot = f.LotSize > 0 && !double.IsInfinity(f.LotSize) ? f.LotSize : 1.0;
        // Option fields are filled only for an Options symbol with a Call or Put type; anything
        // else leaves underlying, option type, strike and expiry null.
        bool opt = f.SymbolType == "Options" && (f.OptionType == "Call" || f.OptionType == "Put");
        string id = string.IsNullOrWhiteSpace(f.TradeId) ? SyntheticId(f, t) : f.TradeId.Trim();

        return new FillItem
        {
            Ref = id,
            FillId = id,
            OrderId = NullIfBlank(f.OrderId),
            Symbol = f.SymbolName.Trim(),
            Exchange = ExchangeCode(f.ExchangeName),
            Side = f.IsBuy ? "BUY" : "SELL",
            Quantity = Round(f.Quantity * lot),      // instrument units: lots × lot size
            Price = f.Price,
            Time = Iso(t),
            TimeUtc = t,
            Fee = f.Fee is { } fee && !double.IsNaN(fee) ? Math.Abs(fee) : null,
            AssetClass = AssetClass(f.SymbolType),
            ContractMultiplier = Multiplier(f, lot),
            Underlying = opt ? NullIfBlank(f.UnderlyingName) : null,
            OptionType = opt ? f.OptionType!.ToLowerInvariant() : null,
            Strike = opt && !double.IsNaN(f.Strike) ? f.Strike : null,
            Expiry = opt && f.Expiry is { } e ? e.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
        };
    }

    // ── derived contract multiplier ────────────────────────────

    /// <summary>
    /// Contract multiplier derived from THIS fill's own tick economics.
    /// Returns <paramref name="f"/>.TickCost / TickSize / lot when the fill is TickQuoted,
    /// rounded to 8 decimals; null when there are no tick economics or the ratio
    /// collapses to ~1.0.
    /// </summary>
    public static double? Multiplier(RawFill f, double lot)
    {
        // Only fills with captured, finite, positive tick size and tick cost qualify; the NaN
        // defaults of RawFill fail the > 0 tests.
        if (!f.TickQuoted || !(f.TickSize > 0) || !(f.TickCost > 0)
            || double.IsInfinity(f.TickSize) || double.IsInfinity(f.TickCost)) return null;
        // Example: a tick cost of 25 over a tick size of 0.25 with lot 1 gives 100. Dividing by
        // lot gives a value per instrument unit, matching the lot-scaled quantity.
        double m = Math.Round(f.TickCost / f.TickSize / lot, 8);
        // A ratio of 1 is dropped. For example, tick cost 3.75, tick size 0.05 and lot 75 give 75
        // / 75 = 1, so the method returns null.
        return Math.Abs(m - 1) < 1e-9 ? null : m;
    }

    // ── instrument shape ───────────────────────────────────────

    /// <summary>SymbolType → assetClass, unknown → null.</summary>
    public static string? AssetClass(string? symbolType) => symbolType switch
    {
        "Forex" => "forex",
        "Futures" or "Forward" => "futures",
        "Options" => "options",
        "Crypto" or "Spot" => "crypto",
        "CFD" => "cfd",
        "Bond" or "ETF" or "Equities" or "Warrants" or "Debentures" or "FixedIncome" => "stock",
        _ => null,
    };

    // ── misc ───────────────────────────────────────────────────

    /// <summary>
    /// Stable id when the broker gave no TradeId: sha256 over
    /// connection|account|order|symbol|B/S|qty|price|utc-ticks
    /// </summary>
    public static string SyntheticId(RawFill f, DateTime timeUtc)
    {
        // The raw lot quantity and the price use round-trip formatting and the invariant culture,
        // so the same fill always yields the same text regardless of culture.
        string raw = string.Join('|',
            f.ConnectionId, f.AccountId, f.OrderId, f.SymbolName,
            f.IsBuy ? "B" : "S",
            f.Quantity.ToString("R", CultureInfo.InvariantCulture),
            f.Price.ToString("R", CultureInfo.InvariantCulture),
            timeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        // Only the first 20 hex characters (80 bits) of the SHA-256 digest are kept; they are
        // lowercased and prefixed with qt-.
        return "qt-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..20].ToLowerInvariant();
    }

    /// <summary>
    /// India venue codes — broker exchange strings such as NSE_CM/NSE_EQ/NSE_FO/NSE_FNO/
    /// NSE_CURRENCY map to the canonical codes <c>NSE/BSE/NFO/BFO/CDS/BCD/MCX</c>.
    /// Unknown venues pass through.
    /// </summary>
    public static string? ExchangeCode(string? name) => NullIfBlank(name)?.ToUpperInvariant() switch
    {
        "NSE_CM" or "NSE_EQ" => "NSE",
        "BSE_CM" or "BSE_EQ" => "BSE",
        "NSE_FO" or "NSE_FNO" => "NFO",
        "BSE_FO" or "BSE_FNO" => "BFO",
        "NSE_CD" or "NSE_CURRENCY" => "CDS",
        "BSE_CD" or "BSE_CURRENCY" => "BCD",
        "MCX_FO" or "MCX_COM" or "MCX_COMM" => "MCX",
        var other => other,
    };

    /// <summary>Utc passes through, Local gets converted, Unspecified is taken as UTC.</summary>
    public static DateTime ToUtc(DateTime t) =>
        t.Kind switch { DateTimeKind.Utc => t, DateTimeKind.Local => t.ToUniversalTime(), _ => DateTime.SpecifyKind(t, DateTimeKind.Utc) };

    /// <summary>
    /// Seconds-precision UTC ISO-8601: <c>yyyy-MM-ddTHH:mm:ssZ</c> (ms only when nonzero).
    /// </summary>
    public static string Iso(DateTime utc)
    {
        // Sub-millisecond ticks are dropped. For example, 09:15:00.250 becomes 09:15:00.250Z,
        // while 09:15:00.000 becomes 09:15:00Z.
        string s = utc.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        return utc.Millisecond > 0 ? s + "." + utc.Millisecond.ToString("000", CultureInfo.InvariantCulture) + "Z" : s + "Z";
    }

    private static double Round(double v) => Math.Round(v, 8);
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>Maps a vendor connection name onto a plain broker id.</summary>
public static class BrokerIds
{
    public static string Normalize(string vendorName)
    {
        // A null name becomes empty, matches no prefix and comes back as an empty string.
        string s = (vendorName ?? "").Trim().ToLowerInvariant();
        // Spaces and punctuation are stripped only for the prefix checks; an unmatched name comes
        // back trimmed and lowercased with them kept.
        string letters = new(s.Where(char.IsLetterOrDigit).ToArray());
        if (letters.StartsWith("zerodha") || letters.StartsWith("kite")) return "zerodha";
        if (letters.StartsWith("dhan")) return "dhan";
        if (letters.StartsWith("upstox")) return "upstox";
        if (letters.StartsWith("angel")) return "angelone";
        if (letters.StartsWith("groww")) return "groww";
        return s;
    }
}
