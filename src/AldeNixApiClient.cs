/*
 * Sends the loader's requests to one server, whose base address comes from LOADER_API_URL or a
 * localhost default. Each request method passes a path, an optional JSON body and an optional
 * bearer token to SendAsync. SendAsync turns transport errors, reasons given in the reply, error
 * status codes and unreadable bodies into ApiFailure reasons. DownloadLoaderAsync streams the
 * release file by its own path and maps network errors the same way. A cancellation through the
 * caller's token is not converted and reaches the caller as it is.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AldeNix.Loader.Services;

/// <summary>
/// The loader's client of its server. Every failure comes out as an ApiFailure whose reason
/// ApiMessages turns into a message.
/// </summary>
public sealed class AldeNixApiClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so the server's "success"
    /// and "reason" fields bind to Reply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The variable is read when the client is constructed, so changing it later affects only
    /// clients made afterwards.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("LOADER_API_URL") ?? "http://localhost:5080/") };

    /// <summary>
    /// Allows 1 to 32 ASCII letters, digits, '-' or '_': "demo-1" passes, while "" and "a/b" fail.
    /// This keeps characters such as '/' or '?' out of the ticket URL.
    /// </summary>
    public static bool ValidPrefix(string prefix)
        => prefix.Length is >= 1 and <= 32 && prefix.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public Task<LoaderSecurityResponse> CheckLoaderAsync(string deviceHash, string version, CancellationToken token)
        => SendAsync<LoaderSecurityResponse>(HttpMethod.Post, "api/loader/check", new { deviceHash, version }, null, token);
    /// <summary>
    /// Sent without a bearer token, so it works before sign-in. A body with success:false and a
    /// reason still fails.
    /// </summary>
    public Task<LoaderRelease> GetLoaderReleaseAsync(CancellationToken token)
        => SendAsync<LoaderRelease>(HttpMethod.Get, "api/loader/release", null, null, token, checkSuccess: false);
    public Task<AccountResponse> SignInAsync(string username, string password, string deviceHash, CancellationToken token)
        => SendAsync<AccountResponse>(HttpMethod.Post, "api/account/login", new { username, password, deviceHash }, null, token);
    /// <summary>
    /// The account token from sign-in is the bearer here and in the product and ticket calls.
    /// </summary>
    public Task<AccountResponse> ActivateKeyAsync(string accountToken, AccountActivateKeyRequest request, CancellationToken token)
        => SendAsync<AccountResponse>(HttpMethod.Post, "api/account/activate", request, accountToken, token);
    public Task<ProductsResponse> GetProductsAsync(string accountToken, CancellationToken token)
        => SendAsync<ProductsResponse>(HttpMethod.Get, "api/products", null, accountToken, token);
    /// <summary>
    /// The method is not async, so an invalid prefix throws when the method is called, before any
    /// request is sent, rather than inside the returned task.
    /// </summary>
    public Task<LaunchTicketResponse> GetLaunchTicketAsync(string accountToken, string prefix, string deviceHash, CancellationToken token)
        => ValidPrefix(prefix) ? SendAsync<LaunchTicketResponse>(HttpMethod.Post, $"api/products/{prefix}/ticket", new { deviceHash }, accountToken, token) : throw new ApiFailure("invalid_product");
    /// <summary>
    /// The bearer is the report token from the device check, not the account token.
    /// </summary>
    public Task<LoaderSecurityResponse> ReportViolationAsync(string reportToken, AccountSecurityViolationRequest request, CancellationToken token)
        => SendAsync<LoaderSecurityResponse>(HttpMethod.Post, "api/security/violation", request, reportToken, token);

    /// <summary>
    /// Streams the release into path, reporting progress from 0 to 1 when the size is known.
    /// </summary>
    public async Task DownloadLoaderAsync(string path, Action<float> progress, CancellationToken token)
    {
        // Only network errors and timeouts are translated here. A status failure and file errors
        // leave this method unchanged.
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to the
            // file instead of buffered in memory.
            using var response = await _http.GetAsync("api/loader/download", HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // Unlike SendAsync, this path reads no reason from the body; only the status code
            // names the failure.
            if (!response.IsSuccessStatusCode) throw new ApiFailure(StatusReason(response));
            // total stays 0 when the server sends no Content-Length, and progress then has nothing
            // to divide by.
            var total = response.Content.Headers.ContentLength ?? 0; long done = 0; var buffer = new byte[81920];
            await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // Creates or truncates the file. A failure partway leaves a partial file at path.
            await using var file = File.Create(path);
            progress(0);
            for (int read; (read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                // With a total of 200000 bytes, full 81920-byte chunks report 0.4096 and then
                // 0.8192, and the last chunk reports 1.
                if (total > 0) progress((float)(done += read) / total);
            }
            // Always sent at the end, so a download of unknown size jumps straight from 0 to 1.
            progress(1);
        }
        catch (HttpRequestException) { throw new ApiFailure("network"); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new ApiFailure("network"); }
    }

    /// <summary>
    /// The reply's own reason wins over its status code. LoaderRelease has no Success field, so it
    /// skips that check.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? bearer, CancellationToken token, bool checkSuccess = true)
    {
        // The body is serialized with its runtime type, so anonymous objects keep all their
        // properties. A null body sends no content.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json) };
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        string text; HttpResponseMessage response;
        // Both the send and the read of the body sit inside the try, so a connection that drops
        // during either one becomes "network".
        try
        {
            response = await _http.SendAsync(request, token).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new ApiFailure("network"); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new ApiFailure("network"); }
        using (response)
        {
            Reply? reply = null;
            // A body that is not JSON, such as an empty one, leaves reply null, so the status code
            // decides. An empty 429 reply gives "rate_limited".
            try { reply = JsonSerializer.Deserialize<Reply>(text, Json); } catch (JsonException) { }
            // A reply whose success is false or missing and that carries a reason fails with that
            // reason, whatever the status. A 403 with reason "license_inactive" gives
            // "license_inactive".
            if (reply is { Success: not true, Reason: { } reason }) throw new ApiFailure(reason);
            if (!response.IsSuccessStatusCode) throw new ApiFailure(StatusReason(response));
            // A 2xx reply whose success is not exactly true is rejected, unless the caller turned
            // this check off.
            if (checkSuccess && reply?.Success != true) throw new ApiFailure("invalid_response");
            // The same text is parsed a second time as T. A literal null or a shape that doesn't
            // fit gives "invalid_response".
            try { return JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException(); }
            catch (JsonException) { throw new ApiFailure("invalid_response"); }
        }
    }

    /// <summary>
    /// Reached only for non-2xx statuses. 401, 429 and 5xx have their own reasons, for example 503
    /// gives "server". Others such as 403 or 404 without a reason give "invalid_response".
    /// </summary>
    private static string StatusReason(HttpResponseMessage response) => (int)response.StatusCode switch
    {
        401 => "unauthorized",
        429 => "rate_limited",
        >= 500 => "server",
        _ => "invalid_response",
    };

    /// <summary>
    /// Both fields are nullable, so a body missing either one still parses.
    /// </summary>
    private sealed record Reply(bool? Success, string? Reason);
}
