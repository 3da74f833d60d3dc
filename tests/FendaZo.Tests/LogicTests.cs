/*
 * Tests of the vendor-free pieces: mapping a broker fill, building the request bodies, selecting
 * and paging fills, and talking HTTP to the journal through HttpQuaviDorApi's handler parameter.
 */
using System.Net;
using System.Text.Json;
using FendaZo.Logic;

namespace FendaZo.Tests;

/// <summary>
/// Calls the mapper, the request builders, fill selection and paging, and the HTTP client directly
/// with fixed inputs.
/// </summary>
public class LogicTests
{
    /// <summary>
    /// Fill times and expected time strings are derived from this fixed UTC instant.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 10, 9, 15, 0, DateTimeKind.Utc);

    /// <summary>
    /// A property, so each access builds a new fill and the with-copies never share changes; it has
    /// a padded trade id, a blank order id, a lower-case exchange code, a negative fee and tick
    /// economics.
    /// </summary>
    private static RawFill Futures => new()
    {
        ConnectionId = "c1", AccountId = "A7", TradeId = " T1 ", OrderId = " ", SymbolName = "ESZ6", ExchangeName = "nse_fo",
        SymbolType = "Futures", IsBuy = false, Quantity = 2, LotSize = 1, Price = 6050.25, Time = T0.AddMilliseconds(250),
        Fee = -2.5, TickQuoted = true, TickSize = 0.25, TickCost = 12.5,
    };

    [Fact]
    public void MapsABrokerFill()
    {
        var item = FillMapper.ToItem(Futures)!;
        // The padded trade id is trimmed and used for Ref and FillId, the blank order id becomes
        // null, "nse_fo" becomes "NFO" and a sell gives "SELL".
        Assert.Equal(("T1", "T1", null, "ESZ6", "NFO", "SELL"), (item.Ref, item.FillId, item.OrderId, item.Symbol, item.Exchange, item.Side));
        // Quantity is 2 contracts times a lot of 1; the fee of −2.5 is reported as 2.5; the
        // multiplier is tick cost over tick size per lot, 12.5 / 0.25 / 1 = 50.
        Assert.Equal((2d, 2.5, "futures", 50d), (item.Quantity, item.Fee, item.AssetClass, item.ContractMultiplier));
        // Milliseconds survive in the time string, with a Z suffix; a time with none, as in the
        // option below, has no fraction.
        Assert.Equal("2026-12-10T09:15:00.250Z", item.Time);
        Assert.Null(item.OptionType);

        // The same fill as an option with a lot size of 75, so 2 lots give a quantity of 150.
        var option = FillMapper.ToItem(Futures with
        {
            SymbolType = "Options", LotSize = 75, TickSize = 0.05, TickCost = 3.75, OptionType = "Put",
            UnderlyingName = "NIFTY", Strike = 26000, Expiry = new DateTime(2026, 12, 24), Time = T0,
        })!;
        // a tick cost of 3.75 over 0.05 is 75 per lot of 75 units: a multiplier of 1, left out.
        Assert.Equal((150d, null, "options", "put", "NIFTY", 26000d, "2026-12-24", "2026-12-10T09:15:00Z"),
            (option.Quantity, option.ContractMultiplier, option.AssetClass, option.OptionType, option.Underlying, option.Strike, option.Expiry, option.Time));
    }

    [Fact]
    public void DropsDeadRowsAndNormalizesTheRest()
    {
        // A zero quantity, a NaN price or a blank symbol each make ToItem return null.
        Assert.Null(FillMapper.ToItem(Futures with { Quantity = 0 }));
        Assert.Null(FillMapper.ToItem(Futures with { Price = double.NaN }));
        Assert.Null(FillMapper.ToItem(Futures with { SymbolName = " " }));

        // no trade id: a stable id from the fill itself, differing when the fill differs.
        var noId = Futures with { TradeId = "" };
        // Without a trade id the fill id is "qt-" and 20 lower-case hex digits, the same on each
        // call for the same fill and different when only the price changes.
        Assert.Matches("^qt-[0-9a-f]{20}$", FillMapper.ToItem(noId)!.FillId);
        Assert.Equal(FillMapper.ToItem(noId)!.FillId, FillMapper.ToItem(noId)!.FillId);
        Assert.NotEqual(FillMapper.ToItem(noId)!.FillId, FillMapper.ToItem(noId with { Price = 6050.5 })!.FillId);

        // a bad lot size counts as 1; no tick economics, no multiplier; local time goes to UTC.
        var plain = FillMapper.ToItem(Futures with { LotSize = double.NaN, TickQuoted = false, Time = T0.ToLocalTime(), ExchangeName = "CME" })!;
        // The quantity stays 2; "CME" passes through unchanged, unlike "nse_fo".
        Assert.Equal((2d, null, "2026-12-10T09:15:00Z", "CME"), (plain.Quantity, plain.ContractMultiplier, plain.Time, plain.Exchange));
        // A symbol type with no asset class gives null.
        Assert.Null(FillMapper.AssetClass("Index"));

        // The expected ids are trimmed and lower-cased, with a hyphen dropped, an inner space kept
        // and, in the first case, the trailing word removed.
        Assert.Equal("zerodha", BrokerIds.Normalize(" Zerodha Kite "));
        Assert.Equal("angelone", BrokerIds.Normalize("Angel-One"));
        Assert.Equal("interactive brokers", BrokerIds.Normalize(" Interactive Brokers"));
    }

    [Fact]
    public void BuildsBodiesAndSelectsPages()
    {
        // A 70-character account id and a blank fourth field.
        var account = new AccountRef("c1", new string('9', 70), "zerodha", " ", "INR");
        var heartbeat = JsonDocument.Parse(Wire.Heartbeat(account)).RootElement;
        Assert.Equal("quantower", heartbeat.GetProperty("platform").GetString());
        // The account id is cut to 64 characters in the body.
        Assert.Equal(64, heartbeat.GetProperty("brokerAccount").GetString()!.Length);
        Assert.Equal("INR", heartbeat.GetProperty("accountCurrency").GetString());
        // The blank field leaves brokerName out rather than sending it empty.
        Assert.False(heartbeat.TryGetProperty("brokerName", out _));

        FillItem Fill(string id, int minute, string symbol = "ES") => new() { FillId = id, Ref = id, Symbol = symbol, TimeUtc = T0.AddMinutes(minute) };
        var history = new[] { Fill("b", 5), Fill("a", 5), Fill("x", 1, "history"), Fill("late", 11) };
        var live = new[] { Fill("x", 1, "live"), Fill("early", -1), Fill("c", 10) };
        // Selecting minute 0 to 10 inclusive drops "early" at −1 and "late" at 11 but keeps "c" at
        // exactly 10.
        var selected = FillSelection.Select(history, live, T0, T0.AddMinutes(10));
        // Sorted by time; the two at minute 5 come out a before b though history lists b first,
        // and x appears once though both lists hold it.
        Assert.Equal(["x", "a", "b", "c"], selected.Select(f => f.FillId));
        // When both lists hold an id, the history copy is the one kept.
        Assert.Equal("history", selected[0].Symbol);

        var trades = JsonDocument.Parse(Wire.Trades(account, selected, true)).RootElement;
        Assert.True(trades.GetProperty("backfillComplete").GetBoolean());
        var first = trades.GetProperty("items")[0];
        Assert.Equal(("fill", "x"), (first.GetProperty("kind").GetString(), first.GetProperty("fillId").GetString()));
        // TimeUtc, which selection uses, is not written to the wire.
        Assert.False(first.TryGetProperty("timeUtc", out _));
        // A fill with no fee set has no fee property.
        Assert.False(first.TryGetProperty("fee", out _));

        var many = Enumerable.Range(0, 250).Select(i => Fill(i.ToString(), 0)).ToList();
        // Pages hold at most 100 fills: 250 split 100, 100, 50.
        Assert.Equal([100, 100, 50], FillSelection.Pages(many).Select(p => p.Count));
        // An empty list gives no pages, not one empty page.
        Assert.Empty(FillSelection.Pages([]));
    }

    /// <summary>
    /// Keeps the last request it saw and answers from the given function, so the client is tested
    /// without a socket.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Last;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(Last = request));
    }

    [Fact]
    public async Task TalksToTheJournal()
    {
        var handler = new Handler(_ =>
        {
            var res = new HttpResponseMessage((HttpStatusCode)429) { Content = new StringContent("""{"errorCode":"rate_limited","message":"slow down","data":{"n":1}}""") };
            res.Headers.Add("Retry-After", "7");
            return res;
        });
        // Base URL and key are padded with spaces; the asserts below expect both trimmed.
        using var api = new HttpQuaviDorApi(" http://127.0.0.1:9/base/ ", " tq_live_x ", handler);
        var reply = await api.PostAsync("/ingest/heartbeat", "{}", CancellationToken.None);
        // The path is joined under the base path with a "v1" segment in between.
        Assert.Equal("http://127.0.0.1:9/base/v1/ingest/heartbeat", handler.Last!.RequestUri!.ToString());
        Assert.Equal("Bearer tq_live_x", handler.Last.Headers.Authorization!.ToString());
        Assert.Equal("application/json", handler.Last.Content!.Headers.ContentType!.MediaType);
        // The header's 7 becomes the retry delay, and Ok is false for 429.
        Assert.Equal((429, "rate_limited", "slow down", 7, false), (reply.Status, reply.ErrorCode, reply.Message, reply.RetryAfterSec, reply.Ok));
        // The data object is kept even on an error status.
        Assert.Equal(1, reply.Data!.Value.GetProperty("n").GetInt32());

        // the body's retry delay counts only without the header; a page that isn't JSON becomes the message.
        Assert.Equal(30, HttpQuaviDorApi.Parse(429, """{"error":{"retryAfter":30}}""", null).RetryAfterSec);
        Assert.Equal(5, HttpQuaviDorApi.Parse(429, """{"error":{"retryAfter":30}}""", 5).RetryAfterSec);
        var html = HttpQuaviDorApi.Parse(502, new string('<', 300), null);
        // A 300-character non-JSON body gives no error code and a message cut to 200 characters.
        Assert.Equal((null, 200), (html.ErrorCode, html.Message!.Length));
    }

    [Fact]
    public async Task NetworkFailuresBecomeStatusZeroButCancellationEscapes()
    {
        using var down = new HttpQuaviDorApi("http://127.0.0.1:9", "k", new Handler(_ => throw new HttpRequestException("refused")));
        var reply = await down.PostAsync("/ingest/trades", "{}", CancellationToken.None);
        // The HttpRequestException from the handler comes back as status 0 with NetworkError set,
        // not as an exception.
        Assert.Equal((0, true, false), (reply.Status, reply.NetworkError, reply.Ok));

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        using var api = new HttpQuaviDorApi("http://127.0.0.1:9", "k", new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK)));
        // With an already-cancelled token the post throws OperationCanceledException instead of
        // reporting a network error.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.PostAsync("/ingest/trades", "{}", cts.Token));
    }
}
