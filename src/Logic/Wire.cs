/*
 * Builds the JSON bodies for the two ingest calls: Heartbeat identifies the platform, add-on
 * version and account, and Trades wraps a page of FillItems with the same account fields and a
 * backfillComplete flag. Both share one serializer configuration.
 */
namespace FendaZo.Logic;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Request bodies for /ingest/heartbeat and /ingest/trades, serialized with web defaults;
/// null values are left out.
/// </summary>
public static class Wire
{
    public const string Platform = "quantower";
    public const string AddonVersion = "1.0.0";
    public const int PageSize = 100;

    /// <summary>
    /// Web defaults give camelCase names, so FillId is sent as "fillId"; WhenWritingNull drops
    /// every null field, including FillItem's unset optional values.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Blank broker name or currency becomes null and so is left out entirely instead of being sent
    /// empty.
    /// </summary>
    public static string Heartbeat(AccountRef a) => JsonSerializer.Serialize(new
    {
        platform = Platform,
        addonVersion = AddonVersion,
        brokerServer = Trunc(a.BrokerServer, 100),
        brokerAccount = Trunc(a.AccountId, 64),
        brokerName = string.IsNullOrWhiteSpace(a.BrokerName) ? null : Trunc(a.BrokerName, 100),
        accountCurrency = string.IsNullOrWhiteSpace(a.Currency) ? null : a.Currency,
    }, Options);

    /// <summary>
    /// The anonymous type takes its JSON names from the variables, so the flag goes out as
    /// "backfillComplete" and the fills as "items".
    /// </summary>
    public static string Trades(AccountRef a, IReadOnlyList<FillItem> items, bool backfillComplete) =>
        JsonSerializer.Serialize(new { platform = Platform, brokerServer = Trunc(a.BrokerServer, 100), brokerAccount = Trunc(a.AccountId, 64), backfillComplete, items }, Options);

    /// <summary>
    /// Returns the string unchanged when it fits; a 70-character account id becomes its first 64
    /// characters.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max];
}
