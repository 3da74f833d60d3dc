/*
 * Defines the vendor-free fill record that FillMapper consumes. Its defaults are chosen so that an
 * unset field maps to an absent value rather than a wrong one.
 */
namespace FendaZo.Logic;

/// <summary>
/// One fill as the broker SDK hands it over, already free of vendor types.
/// <br/>
/// <see cref="TickQuoted"/> marks that <see cref="TickSize"/>/<see cref="TickCost"/> were captured
/// at fetch time; <see cref="FillMapper"/> derives the contract multiplier from them.
/// Default ctor → TickQuoted false (no economics known), which maps to no multiplier.
/// </summary>
public sealed record RawFill
{
    public string ConnectionId { get; init; } = "";
    public string AccountId { get; init; } = "";
    public string TradeId { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string SymbolName { get; init; } = "";
    public string ExchangeName { get; init; } = "";
    /// <summary>
    /// The empty default matches no asset-class case, so AssetClass returns null.
    /// </summary>
    public string? SymbolType { get; init; } = "";      // enum name: Futures/Options/Equities/...
    public bool IsBuy { get; init; }
    public double Quantity { get; init; }
    public double LotSize { get; init; } = 1;
    public double Price { get; init; }
    /// <summary>
    /// A default or Unspecified-kind time is read as UTC by ToUtc.
    /// </summary>
    public DateTime Time { get; init; }
    public double? Fee { get; init; }
    public bool TickQuoted { get; init; }          // TickSize/TickCost known at fetch
    /// <summary>
    /// The NaN default fails Multiplier's positive checks even when TickQuoted is set.
    /// </summary>
    public double TickSize { get; init; } = double.NaN;   // exchange tick size of the symbol
    public double TickCost { get; init; } = double.NaN;   // value of one tick move
    public string? UnderlyingName { get; init; }
    public string? OptionType { get; init; }      // Call/Put
    /// <summary>
    /// A NaN strike maps to a null Strike in ToItem.
    /// </summary>
    public double Strike { get; init; } = double.NaN;
    public DateTime? Expiry { get; init; }
}
