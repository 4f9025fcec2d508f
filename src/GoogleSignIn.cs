/*
 * Runs one Google authorization-code sign-in with PKCE: it makes a random verifier, its SHA-256
 * challenge and a state value, listens on a free loopback port, opens the browser at Google's
 * consent page and waits for a single redirect. The redirect's query is checked for an error, a
 * matching state and a non-empty code. The code comes back with the verifier and the exact
 * redirect URI, which the later exchange of the code needs unchanged. Cancelling the token stops
 * the listener, and the pending wait then ends as GOOGLE_CANCELLED.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ObneMex;

/// <summary>
/// Google sign-in for a desktop app: PKCE (S256), a loopback redirect on 127.0.0.1 and the system
/// browser. The code it returns is redeemed by the VELTERIO server.
/// </summary>
internal static class GoogleSignIn
{
    private const string Authorize = "https://accounts.google.com/o/oauth2/v2/auth";

    internal static async Task<GoogleCode> SignInAsync(string clientId, CancellationToken cancel = default,
        Action<string>? openBrowser = null)
    {
        // 32 random bytes encode to 44 base64 characters with one '=' pad, so the verifier is 43
        // characters long.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state ties the redirect to this call; it is compared with the returned state once
        // the browser comes back.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));
        // The port is chosen before the listener starts, so the URI sent to Google and the
        // listener's prefix are the same string, trailing slash included.
        string redirectUri = $"http://127.0.0.1:{FreePort()}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();
        (openBrowser ?? OpenBrowser)(Authorize
            + "?response_type=code&scope=" + Uri.EscapeDataString("openid email profile")
            + "&client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&code_challenge=" + challenge + "&code_challenge_method=S256"
            + "&state=" + state);

        HttpListenerContext context;
        // HttpListener takes no token: stopping it ends the wait.
        using (cancel.Register(listener.Stop))
        {
            // Only the first request to the port is taken. The catch maps a failure only when
            // cancellation was requested; any other failure propagates unchanged.
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (cancel.IsCancellationRequested
                && ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                throw new HubException("GOOGLE_CANCELLED", "Google sign-in was cancelled. Please try again.");
            }
        }

        var query = context.Request.QueryString;
        // The reply page is written and the response closed before the query is checked, so the
        // browser tab gets its page even when sign-in then fails.
        using (context.Response)
        {
            byte[] page = Encoding.UTF8.GetBytes("<!doctype html><title>VELTERIO</title>"
                + "<p style=\"font-family:sans-serif\">You can close this tab and return to the VELTERIO app.</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, CancellationToken.None).ConfigureAwait(false);
        }
        if (query["error"] is not null)
            throw new HubException("GOOGLE_DENIED", "Google sign-in was cancelled or refused.");
        // A missing state reads as null and fails this comparison too.
        if (query["state"] != state)
            throw new HubException("GOOGLE_STATE", "The Google sign-in answer did not come from this sign-in. Please try again.");
        // An empty code is refused the same way as a missing one.
        if (query["code"] is not { Length: > 0 } code)
            throw new HubException("GOOGLE_NO_CODE", "Google did not send a sign-in code. Please try again.");
        return new GoogleCode(code, verifier, redirectUri);
    }

    /// <summary>Opens a web page in the user's browser.</summary>
    internal static void OpenBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Port 0 lets the system pick a free loopback port; the probe is stopped again so HttpListener
    /// can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is dropped, so
    /// 16 bytes give 22 characters instead of 24.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
