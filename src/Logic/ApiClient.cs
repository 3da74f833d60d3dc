/*
 * sends JSON bodies to the journal service over HTTP with a bearer key and reduces each reply to
 * an ApiResponse. PostAsync turns timeouts and connection failures into a response with status 0
 * and NetworkError set, and rethrows only when the caller's token was cancelled. Parse extracts
 * data, errorCode, message and a retry delay from the body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FendaZo.Logic;

// what came back, boiled down to the parts the sync acts on.
public sealed record ApiResponse(
    int Status,
    string? ErrorCode,
    string? Message,
    JsonElement? Data,
    int? RetryAfterSec,
    bool NetworkError = false)
{
    /// <summary>
    /// a network failure carries status 0, so it is never Ok.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;
}

// talks to quavidor. send-only: this plugin never places, cancels or modifies an order,
// so there is no surface here for one to come from.
public sealed class HttpQuaviDorApi : IQuaviDorApi, IDisposable
{
    private readonly HttpClient http;
    private readonly string root;

    public HttpQuaviDorApi(string baseUrl, string apiKey, HttpMessageHandler? handler = null)
    {
        root = baseUrl.Trim().TrimEnd('/') + "/v1";
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // when this timeout elapses the request ends in a TaskCanceledException while the caller's
        // token is still live, and the second catch reports it as a network error.
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FendaZo-Quantower/1.0.0");
    }

    public async Task<ApiResponse> PostAsync(string path, string json, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var res = await http.PostAsync(root + path, content, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse((int)res.StatusCode, body,
                res.Headers.RetryAfter?.Delta is { } d ? (int)Math.Ceiling(d.TotalSeconds) : null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new ApiResponse(0, null, ex.Message, null, null, NetworkError: true);
        }
    }

    public static ApiResponse Parse(int status, string body, int? retryAfterHeader)
    {
        JsonElement? data = null;
        string? errorCode = null;
        string? errorMessage = null;
        int? retryAfter = retryAfterHeader;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var rootElement = doc.RootElement;
            if (rootElement.ValueKind == JsonValueKind.Object)
            {
                // data is cloned because the document is disposed at the end of this block.
                if (rootElement.TryGetProperty("data", out var d)) data = d.Clone();
                if (rootElement.TryGetProperty("errorCode", out var e) && e.ValueKind == JsonValueKind.String)
                    errorCode = e.GetString();
                if (rootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    errorMessage = m.GetString();
                // the header value takes precedence; error.retryAfter in the body is read only
                // when the header gave none, and only if it fits an int.
                if (retryAfter is null
                    && rootElement.TryGetProperty("error", out var errObj) && errObj.ValueKind == JsonValueKind.Object
                    && errObj.TryGetProperty("retryAfter", out var ra) && ra.TryGetInt32(out var raSec))
                    retryAfter = raSec;
            }
        }
        catch (JsonException)
        {
            // non-json body (e.g. an html error page); errorCode stays null
            errorMessage = body.Length > 200 ? body[..200] : body;
        }
        return new ApiResponse(status, errorCode, errorMessage, data, retryAfter);
    }

    public void Dispose() => http.Dispose();
}
