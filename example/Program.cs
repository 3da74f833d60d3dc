/*
 * The start: does the platform's part, and no more, over the platform stand-in. It reads the
 * platform file, gives the host its accounts and history trades, creates FendaZoStrategy with the
 * key and URL and runs it as the platform does, then delivers the live trades as fills that happen
 * now. After --seconds it prints the strategy's metrics, stops it and exits.
 *   dotnet run --project example -- --key tq_live_demo --url http://127.0.0.1:5080 --platform example/platform.json --seconds 75
 */
using System.Diagnostics.Metrics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using FendaZo;
using TradingPlatform.BusinessLayer;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var platform = JsonSerializer.Deserialize<PlatformFile>(File.ReadAllText(Arg("--platform") ?? "example/platform.json"), options)!;
var accounts = platform.Accounts.Select(a => new Account
{
    Id = a.AccountId,
    ConnectionId = a.ConnectionId,
    Connection = new Connection { VendorName = a.VendorName, State = a.Connected ? ConnectionState.Connected : ConnectionState.Disconnected },
    AccountCurrency = new Currency { Id = a.Currency },
}).ToList();
accounts.ForEach(Core.Instance.AddAccount);
foreach (var t in platform.Trades)
    t.Trade.Account = accounts.Find(a => a.Id == t.AccountId && a.ConnectionId == t.Trade.ConnectionId);
foreach (var t in platform.Trades.Where(t => !t.Live))
    Core.Instance.AddTrade(t.Trade);

using var meter = new Meter("FendaZo.Example");
var strategy = new FendaZoStrategy { ApiKey = Arg("--key") ?? "" };
if (Arg("--url") is { } url) strategy.BaseUrl = url;
strategy.Run(meter);
foreach (var t in platform.Trades.Where(t => t.Live))
{
    t.Trade.DateTime = DateTime.UtcNow;
    Core.Instance.DeliverTrade(t.Trade);
}

Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg("--seconds") ?? "75", CultureInfo.InvariantCulture)));

using var listener = new MeterListener();
listener.InstrumentPublished = (instrument, l) => { if (instrument.Meter == meter) l.EnableMeasurementEvents(instrument); };
listener.SetMeasurementEventCallback<long>((instrument, value, _, _) => Console.WriteLine($"{instrument.Name}: {value}"));
listener.Start();
listener.RecordObservableInstruments();
strategy.Stop();

record AccountEntry(string ConnectionId, string VendorName, string AccountId, string Currency, bool Connected);

record TradeEntry(string AccountId, bool Live, Trade Trade);

record PlatformFile(List<AccountEntry> Accounts, List<TradeEntry> Trades);
