/*
 * Drives the Google sign-in flow without a real browser. The browser delegate records the
 * authorization URL and parses its query. On a background task it then calls the loopback redirect
 * URI with a query the test chooses. The tests check the authorization parameters, the returned
 * code and the PKCE verifier. They also check the error codes for a foreign state, a denial, a
 * missing code and a cancellation.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace ObneMex.Tests;

/// <summary>The Google sign-in flow with the test as the browser.</summary>
public class GoogleSignInTests
{
    /// <summary>A browser that follows the authorization URL back to the redirect with the given answer.</summary>
    static Action<string> Browser(Func<System.Collections.Specialized.NameValueCollection, string> answer,
        List<string> opened) => url =>
    {
        opened.Add(url);
        var query = HttpUtility.ParseQueryString(new Uri(url).Query);
        // Started and not awaited, so the delegate returns at once, as a browser launch would, and
        // the redirect request arrives while SignInAsync is waiting.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            // answer receives the parsed authorization query, so it can echo the real state back
            // or send a different one.
            await http.GetStringAsync(query["redirect_uri"] + "?" + answer(query));
        });
    };

    [Fact]
    public async Task TheRedirectGivesTheCodeAndTheVerifierOfTheChallenge()
    {
        var opened = new List<string>();
        // %2F in the reply is URL-encoded, so the code is expected back decoded as 4/abc.
        var code = await GoogleSignIn.SignInAsync("client-1", default,
            Browser(q => "code=4%2Fabc&state=" + q["state"], opened));

        var sent = HttpUtility.ParseQueryString(new Uri(opened[0]).Query);
        Assert.StartsWith("https://accounts.google.com/o/oauth2/v2/auth?", opened[0]);
        Assert.Equal(("code", "openid email profile", "client-1", "S256"),
            (sent["response_type"], sent["scope"], sent["client_id"], sent["code_challenge_method"]));
        Assert.Equal("4/abc", code.Code);
        Assert.Equal(sent["redirect_uri"], code.RedirectUri);
        Assert.StartsWith("http://127.0.0.1:", code.RedirectUri);
        // Recomputes the S256 challenge from the returned verifier: SHA-256 of its ASCII bytes,
        // base64url-encoded without padding. It must equal the challenge sent in the URL.
        string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(code.Verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(sent["code_challenge"], challenge);
    }

    [Fact]
    public async Task AForeignStateADenialOrACancelIsRefused()
    {
        var opened = new List<string>();
        Assert.Equal("GOOGLE_STATE", (await Assert.ThrowsAsync<HubException>(() => GoogleSignIn.SignInAsync("c", default,
            Browser(_ => "code=abc&state=other", opened)))).Code);
        Assert.Equal("GOOGLE_DENIED", (await Assert.ThrowsAsync<HubException>(() => GoogleSignIn.SignInAsync("c", default,
            Browser(q => "error=access_denied&state=" + q["state"], opened)))).Code);
        Assert.Equal("GOOGLE_NO_CODE", (await Assert.ThrowsAsync<HubException>(() => GoogleSignIn.SignInAsync("c", default,
            Browser(q => "state=" + q["state"], opened)))).Code);

        // This browser does nothing, so no redirect ever arrives, and only the token cancelled
        // after 200 ms can end the wait.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        Assert.Equal("GOOGLE_CANCELLED", (await Assert.ThrowsAsync<HubException>(() =>
            GoogleSignIn.SignInAsync("c", cancel.Token, _ => { }))).Code);
    }
}
