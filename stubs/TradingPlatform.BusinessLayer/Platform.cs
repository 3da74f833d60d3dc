/*
 * Stand-in for the trading platform's TradingPlatform.BusinessLayer library, which ships only with
 * the platform itself. It holds the members the plug-in calls and the host's own part: Strategy.Run
 * and Stop run a strategy as the platform does, Log writes each line to the console, and
 * Core.Instance holds the accounts and trades the host is given and raises TradeAdded for new ones.
 */
using System.Diagnostics.Metrics;

namespace TradingPlatform.BusinessLayer;

public enum StrategyLoggingLevel { Info, Error }

public enum ConnectionState { Connected, Disconnected }

public enum Side { Buy, Sell }

public enum SymbolQuotingType { Price, Ticks }

public enum SymbolType { Forex, Futures, Forward, Options, Crypto, Spot, CFD, Bond, ETF, Equities, Warrants, Debentures, FixedIncome }

public enum OptionType { Call, Put }

[AttributeUsage(AttributeTargets.Property)]
public sealed class InputParameterAttribute : Attribute
{
    public InputParameterAttribute(string name, int index) { }
}

public abstract class Strategy
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    public virtual string[] MonitoringConnectionsIds => [];

    /// <summary>The host starts a strategy: metrics first, then the run.</summary>
    public void Run(Meter meter)
    {
        OnInitializeMetrics(meter);
        OnRun();
    }

    public void Stop() => OnStop();

    protected virtual void OnRun() { }

    protected virtual void OnStop() { }

    protected virtual void OnInitializeMetrics(Meter meter) { }

    protected void Log(string message, StrategyLoggingLevel level) => Console.WriteLine($"{Name} [{level}] {message}");
}

/// <summary>The accounts and trades the host is given; one lock guards both lists.</summary>
public sealed class Core
{
    public static Core Instance { get; } = new();

    private readonly List<Account> accounts = [];
    private readonly List<Trade> trades = [];

    public event Action<Trade>? TradeAdded;

    public IEnumerable<Account> Accounts { get { lock (trades) return accounts.ToArray(); } }

    public void AddAccount(Account account) { lock (trades) accounts.Add(account); }

    /// <summary>A trade that is already in the history.</summary>
    public void AddTrade(Trade trade) { lock (trades) trades.Add(trade); }

    /// <summary>A trade that happens now: kept in the history and announced.</summary>
    public void DeliverTrade(Trade trade)
    {
        AddTrade(trade);
        TradeAdded?.Invoke(trade);
    }

    public IEnumerable<Trade> GetTrades(TradesHistoryRequestParameters parameters, string connectionId)
    {
        lock (trades)
            return trades.Where(t => t.ConnectionId == connectionId && t.DateTime >= parameters.From && t.DateTime <= parameters.To).ToArray();
    }
}

public sealed class TradesHistoryRequestParameters
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
}

public sealed class Connection
{
    public string? VendorName { get; set; }
    public ConnectionState State { get; set; }
}

public sealed class Currency
{
    public string? Id { get; set; }
    public string? Name { get; set; }
}

public sealed class Account
{
    public string Id { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public Connection? Connection { get; set; }
    public Currency? AccountCurrency { get; set; }
}

public sealed class Fee
{
    public double Value { get; set; }
}

public sealed class Exchange
{
    public string? ExchangeName { get; set; }
}

public sealed class Symbol
{
    public string? Name { get; set; }
    public string? Id { get; set; }
    public Exchange? Exchange { get; set; }
    public string? ExchangeId { get; set; }
    public SymbolType SymbolType { get; set; }
    public double LotSize { get; set; } = 1;
    public SymbolQuotingType QuotingType { get; set; }
    public double TickSize { get; set; }
    public double TickCost { get; set; }
    public string? Root { get; set; }
    public Symbol? Underlier { get; set; }
    public OptionType OptionType { get; set; }
    public double StrikePrice { get; set; }
    public DateTime ExpirationDate { get; set; }

    public double GetTickCost(double price) => TickCost;
}

public sealed class Trade
{
    public string? Id { get; set; }
    public string? OrderId { get; set; }
    public string ConnectionId { get; set; } = "";
    public Account? Account { get; set; }
    public Symbol? Symbol { get; set; }
    public Side Side { get; set; }
    public double Quantity { get; set; }
    public double Price { get; set; }
    public DateTime DateTime { get; set; }
    public Fee? Fee { get; set; }
}
