/*
 * Wraps the server's hub endpoints as typed async calls and streams build downloads to disk. Each
 * endpoint method picks a path, an optional bearer token and an optional JSON body and hands them
 * to Send. Send turns transport failures into a NETWORK HubException, reads the server's error
 * envelope on failure statuses and deserializes successful replies. DownloadFileAsync uses a
 * second client with no base address and a longer timeout, because download links are absolute and
 * builds are large.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObneMex;

/// <summary>
/// Talks to the VELTERIO server's hub endpoints. Sign-in and refresh calls send the hub's current
/// version along.
/// </summary>
internal sealed class HubApi : IHubApi
{
    /// <summary>
    /// Web defaults write the anonymous bodies' members in camelCase, such as deviceName and
    /// hubVersion, and match reply properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Used for API calls. It holds the base address, a 30-second timeout and the User-Agent.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Used for downloads. It has no base address or User-Agent, and its 20-minute timeout lets
    /// large builds finish.
    /// </summary>
    private readonly HttpClient files;

    /// <summary>
    /// A supplied handler is shared by both clients and is not disposed with them (disposeHandler
    /// false), so its owner controls its lifetime.
    /// </summary>
    internal HubApi(string baseUrl, HttpMessageHandler? handler = null)
    {
        http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ObneMex/" + HubInfo.Version);
        files = handler is null ? new HttpClient() : new HttpClient(handler, false);
        files.Timeout = TimeSpan.FromMinutes(20);
    }

    /// <summary>
    /// Sign-in sends no bearer; the credentials and hub version travel in the JSON body.
    /// </summary>
    public Task<LoginReply> LoginAsync(string email, string password, string deviceName,
        CancellationToken cancel = default) =>
        Send<LoginReply>(HttpMethod.Post, "api/hub/login", token: null, new
        {
            email,
            password,
            deviceName,
            hubVersion = HubInfo.Version,
        }, cancel);

    public Task<LoginReply> LoginGoogleAsync(string code, string codeVerifier, string redirectUri,
        string deviceName, CancellationToken cancel = default) =>
        Send<LoginReply>(HttpMethod.Post, "api/hub/login-google", token: null, new
        {
            code,
            codeVerifier,
            redirectUri,
            deviceName,
            hubVersion = HubInfo.Version,
        }, cancel);

    public Task<HubConfig> ConfigAsync(CancellationToken cancel = default) =>
        Send<HubConfig>(HttpMethod.Get, "api/hub/config", null, null, cancel);

    public Task<CatalogReply> CatalogAsync(CancellationToken cancel = default) =>
        Send<CatalogReply>(HttpMethod.Get, "api/catalog", null, null, cancel);

    /// <summary>
    /// Any JSON reply is accepted and discarded, but the reply must still parse as JSON, or Send
    /// raises BAD_REPLY.
    /// </summary>
    public Task LogoutAllAsync(string token, CancellationToken cancel = default) =>
        Send<JsonElement>(HttpMethod.Post, "api/hub/logout-all", token, new { }, cancel);

    /// <summary>
    /// Refresh and logout carry the hub token in the body, not in an Authorization header.
    /// </summary>
    public Task<RefreshReply> RefreshAsync(string hubToken, CancellationToken cancel = default) =>
        Send<RefreshReply>(HttpMethod.Post, "api/hub/refresh", null, new
        {
            hubToken,
            hubVersion = HubInfo.Version,
        }, cancel);

    public Task LogoutAsync(string hubToken, CancellationToken cancel = default) =>
        Send<JsonElement>(HttpMethod.Post, "api/hub/logout", null, new { hubToken }, cancel);

    public Task<ProductsReply> ProductsAsync(string token, CancellationToken cancel = default) =>
        Send<ProductsReply>(HttpMethod.Get, "api/hub/products", token, null, cancel);

    /// <summary>
    /// Without a build the body is {}; with build 42 it is {"build":42}.
    /// </summary>
    public Task<DownloadReply> DownloadLinkAsync(string token, int? build,
        CancellationToken cancel = default) =>
        Send<DownloadReply>(HttpMethod.Post, "api/hub/download", token,
            build is { } b ? new { build = b } : new { }, cancel);

    public Task StartTrialAsync(string token, CancellationToken cancel = default) =>
        Send<JsonElement>(HttpMethod.Post, "api/account/trial", token, new { }, cancel);

    /// <summary>
    /// Streams one build to disk from the download link the server issued.
    /// </summary>
    public async Task DownloadFileAsync(string url, string path, IProgress<double>? progress,
        CancellationToken cancel = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var link)
            || (link.Scheme != Uri.UriSchemeHttps && !link.IsLoopback))
            throw new HubException("BAD_LINK", "The download link from the VELTERIO server is not valid.", 0);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed below
            // instead of being buffered in memory.
            response = await files.GetAsync(link, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
            && !cancel.IsCancellationRequested)
        {
            // A timeout arrives as TaskCanceledException while the caller's token is not
            // cancelled, so it becomes NETWORK; the caller's own cancellation propagates
            // unchanged.
            throw Network();
        }
        using (response)
        {
            // A 403 response, for example, becomes DOWNLOAD_FAILED with "(403)" in the message and
            // status 403.
            if (!response.IsSuccessStatusCode)
                throw new HubException("DOWNLOAD_FAILED",
                    $"The download failed ({(int)response.StatusCode}). Please try again.", (int)response.StatusCode);
            // This is null when the server sends no Content-Length; then no progress is reported.
            var total = response.Content.Headers.ContentLength;
            // The path must include a directory part; a folder that already exists is left as it
            // is.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A connection lost mid-body surfaces as HttpRequestException and is reported as
            // NETWORK; cancellation and file errors propagate as they are.
            try
            {
                await using var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
                // File.Create truncates any existing file at the path.
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    done += read;
                    // Progress is a fraction: with a total of 1,000,000 bytes and 245,760 written,
                    // it reports 0.24576. Math.Min caps it at 1 if more bytes arrive than
                    // announced.
                    if (total is > 0) progress?.Report(Math.Min(1, done / (double)total.Value));
                }
            }
            catch (HttpRequestException) { throw Network(); }
        }
    }

    /// <summary>
    /// A null token sends no Authorization header, and a null body sends no content, as the GET
    /// calls need.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method, string path, string? token, object? body,
        CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, path);
        HttpResponseMessage response;
        try
        {
            if (token is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            // Any HttpClient error, including a timeout, becomes the one NETWORK error with status
            // 0. The caller's own cancellation is passed on as it is.
            response = await http.SendAsync(request, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
            && !cancel.IsCancellationRequested)
        {
            throw Network();
        }
        using (response)
        {
            // The body is read before the status check, so error replies can be parsed for their
            // envelope.
            var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var code = "ERROR";
                var message = "The VELTERIO server refused the request.";
                try
                {
                    // Expects {"error":{"code":...,"message":...}}. A missing property throws
                    // KeyNotFoundException, and a non-object root throws
                    // InvalidOperationException. If code is found but message is missing, the
                    // server's code is kept with the default message.
                    using var doc = JsonDocument.Parse(text);
                    var error = doc.RootElement.GetProperty("error");
                    code = error.GetProperty("code").GetString() ?? code;
                    message = error.GetProperty("message").GetString() ?? message;
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException
                    or KeyNotFoundException) { /* Not an error envelope — keep the defaults. */ }
                // On 429, the server's code is kept but its message is replaced.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    message = "Too many attempts. Please wait a few minutes and try again.";
                // Unlike network and parse failures, which use status 0, this carries the real
                // HTTP status.
                throw new HubException(code, message, (int)response.StatusCode);
            }
            try
            {
                // A literal null reply deserializes to null for reference types and is then
                // handled like unparseable JSON.
                return JsonSerializer.Deserialize<T>(text, Json)
                    ?? throw new JsonException("empty");
            }
            catch (JsonException)
            {
                // Reported with status 0 even though the HTTP status was a success.
                throw new HubException("BAD_REPLY",
                    "The VELTERIO server sent an answer this app does not understand. Please update the VELTERIO app.", 0);
            }
        }
    }

    /// <summary>
    /// A new exception is built for each throw, so each one gets its own stack trace.
    /// </summary>
    private static HubException Network() => new("NETWORK",
        "Cannot reach the VELTERIO server. Check your internet connection and try again.", 0);
}
