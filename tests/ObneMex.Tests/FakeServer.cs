/*
 * Stands in for the HTTP server in tests. It is an HttpMessageHandler that records each request
 * with its body text and replies through a replaceable function. Static helpers build JSON
 * replies, error envelopes, login payloads and a SecureStore in a fresh temporary folder.
 * SyncProgress collects progress reports synchronously, so a test can compare the list as soon as
 * the reporting call returns.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using GarraTix.Services.Licensing;

namespace ObneMex.Tests;

/// <summary>The VELTERIO server as a test handler: answers with the given function and keeps what was sent.</summary>
sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Mutable so a test can switch replies partway through; every request after the reassignment
    /// uses the new function.
    /// </summary>
    internal Func<HttpRequestMessage, string, HttpResponseMessage> Answer;
    internal List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

    internal FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => Answer = answer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // Reading the body here lets both the log and the answer function inspect it as text; a
        // request without content is recorded as an empty string, not null.
        string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel);
        // Recorded before Answer runs, so a request still appears in Sent when the answer function
        // throws, as the offline tests rely on.
        Sent.Add((request, body));
        return Answer(request, body);
    }

    internal static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Produces the nested {"error":{"code","message"}} envelope; code and message are inserted
    /// without escaping, so they must not contain quotes or backslashes.
    /// </summary>
    internal static HttpResponseMessage Error(HttpStatusCode status, string code, string message) =>
        Json($"{{\"error\":{{\"code\":\"{code}\",\"message\":\"{message}\"}}}}", status);

    /// <summary>
    /// The expiry uses the round-trip "O" format, so the offset survives parsing.
    /// </summary>
    internal static string Login(string token, string hubToken, DateTimeOffset expires) =>
        $"{{\"token\":\"{token}\",\"hubToken\":\"{hubToken}\",\"expiresAt\":\"{expires:O}\","
        + "\"user\":{\"email\":\"ana@site.example\",\"name\":\"Ana\"}}";

    /// <summary>
    /// A new GUID folder for each call means no two stores share a file.
    /// </summary>
    internal static SecureStore TempStore() =>
        new(Path.Combine(Path.GetTempPath(), "obnemex-tests", Guid.NewGuid().ToString("N"), "session.bin"));
}

/// <summary>Reports at once, on the calling thread.</summary>
sealed class SyncProgress<T>(List<T> seen) : IProgress<T>
{
    /// <summary>
    /// Adds directly instead of posting to a synchronization context as Progress&lt;T&gt; does, so
    /// no report arrives late.
    /// </summary>
    public void Report(T value) => seen.Add(value);
}
