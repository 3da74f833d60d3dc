/*
 * reads accounts and trade fills from the platform and turns them into FillItem values for the
 * sync. History pulls one account's fills for a time range from the platform's trade history. The
 * constructor subscribes to TradeAdded, so fills that arrive later land in a shared concurrent
 * map, which Live prunes and filters per account. Both paths go through Map, ToRaw and
 * FillMapper.ToItem, so a trade the mapper rejects is dropped either way. The handler stays
 * attached until Dispose, so each instance must be disposed when its sync stops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TradingPlatform.BusinessLayer;
using FendaZo.Logic;

namespace FendaZo;

// the adapter over the Quantower SDK for reading accounts and fills.
internal sealed class QuantowerSource : ITradeSource, IDisposable
{
    // fills arriving with the strategy running, keyed so re-sent trades don't stack.
    // Dispose unsubscribes the handler, so a restarted sync doesn't leave the old instance attached.
    private readonly ConcurrentDictionary<string, FillItem> live = new();
    /// <summary>
    /// live entries whose fill time is more than eight days before now are removed during Live
    /// calls; nothing else prunes the map, so it only shrinks when Live is asked.
    /// </summary>
    private static readonly TimeSpan LiveRetention = TimeSpan.FromDays(8);

    public QuantowerSource()
    {
        Core.Instance.TradeAdded += OnTradeAdded;
    }

    public void Dispose()
    {
        Core.Instance.TradeAdded -= OnTradeAdded;
    }

    public IReadOnlyList<AccountRef> Accounts()
    {
        // only accounts on connected connections, with an id and a broker slug.
        return Core.Instance.Accounts
            .Where(a => a.Connection is { State: ConnectionState.Connected })
            .Select(a => new AccountRef(
                ConnectionId: a.ConnectionId,
                AccountId: a.Id,
                // the slug is derived from the connection's vendor name.
                BrokerServer: BrokerIds.Normalize(a.Connection.VendorName),
                BrokerName: a.Connection.VendorName ?? "",
                Currency: a.AccountCurrency?.Id ?? a.AccountCurrency?.Name ?? ""))
            .Where(a => a.AccountId.Length > 0 && a.BrokerServer.Length > 0)
            .ToList();
    }

    public IReadOnlyList<FillItem> History(AccountRef account, DateTime fromUtc, DateTime toUtc)
    {
        IEnumerable<Trade> trades = Core.Instance.GetTrades(
            new TradesHistoryRequestParameters { From = fromUtc, To = toUtc },
            account.ConnectionId);
        // GetTrades is scoped to the connection, so trades of other accounts on that connection
        // are filtered out here by account id; a trade with no account never matches.
        return Map(trades.Where(t => t.Account?.Id == account.AccountId));
    }

    public IReadOnlyList<FillItem> Live(AccountRef account)
    {
        // drop live fills older than the retention window.
        var floor = DateTime.UtcNow - LiveRetention;
        // pruning covers every account, not just the one asked for; removing entries while
        // enumerating is allowed on a ConcurrentDictionary.
        foreach (var kv in live.Where(kv => kv.Value.TimeUtc < floor))
            live.TryRemove(kv.Key, out _);
        var prefix = account.Key + "|";
        return live.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(kv => kv.Value).ToList();
    }

    private void OnTradeAdded(Trade trade)
    {
        try
        {
            var item = Map(new[] { trade }).FirstOrDefault();
            if (item is not null)
            {
                // a trade delivered again with the same connection, account and fill id overwrites
                // its earlier entry instead of adding a second one.
                var key = $"{trade.ConnectionId}|{trade.Account?.Id}|{item.FillId}";
                live[key] = item;
            }
        }
        catch
        {
            // one bad trade shouldn't escape into the platform's handler
        }
    }

    private static List<FillItem> Map(IEnumerable<Trade> trades)
    {
        var list = new List<FillItem>();
        foreach (var trade in trades)
        {
            var item = FillMapper.ToItem(ToRaw(trade));
            if (item is not null) list.Add(item);
        }
        return list;
    }

    private static RawFill ToRaw(Trade t)
    {
        var s = t.Symbol;
        return new RawFill
        {
            ConnectionId = t.ConnectionId,
            AccountId = t.Account?.Id ?? "",
            TradeId = t.Id ?? "",
            OrderId = t.OrderId ?? "",
            SymbolName = s?.Name ?? s?.Id ?? "",
            ExchangeName = s?.Exchange?.ExchangeName ?? s?.ExchangeId ?? "",
            SymbolType = s?.SymbolType.ToString() ?? "",
            IsBuy = t.Side == Side.Buy,
            Quantity = t.Quantity,
            LotSize = s?.LotSize ?? 1,
            Price = t.Price,
            Time = t.DateTime,
            Fee = t.Fee?.Value,
            // quoting type is a property of the symbol, not of a broker.
            TickQuoted = s?.QuotingType == SymbolQuotingType.Ticks,
            TickSize = s?.TickSize ?? double.NaN,
            TickCost = s?.GetTickCost(t.Price) ?? double.NaN,
            // prefer the root; fall back to the underlier's name when there is none.
            UnderlyingName = !string.IsNullOrWhiteSpace(s?.Root) ? s!.Root : s?.Underlier?.Name,
            OptionType = s?.OptionType.ToString(),
            Strike = s?.StrikePrice ?? double.NaN,
            Expiry = (s is null || s.ExpirationDate == default) ? null : s.ExpirationDate,
        };
    }
}
