/*
 * Tests HubSession and HubApi together against FakeServer. The clock is passed in as a delegate,
 * so a test can move time by reassigning a captured local. The tests cover sign-in followed by
 * resuming from the saved hub token, and the mapping of server and network failures to
 * HubException. They also cover renewal of the product token near expiry, and how refusals and
 * network faults treat the session and the store. The two sign-out paths and the keep-me-signed-in
 * switch are tested last.
 */
using System.Net;
using System.Net.Http;
using static ObneMex.Tests.FakeServer;

namespace ObneMex.Tests;

/// <summary>HubSession over HubApi, as the app joins them, against a test handler.</summary>
public class SessionTests
{
    /// <summary>
    /// A fixed starting time, so every expiry built from it is predictable.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);

    /// <summary>Login gives t1/h1 expiring at T0+10 min; refresh with h1 gives t2.</summary>
    static FakeServer Server() => new((request, body) => request.RequestUri!.AbsolutePath switch
    {
        "/api/hub/login" => Json(Login("t1", "h1", T0.AddMinutes(10))),
        "/api/hub/refresh" when body.Contains("\"h1\"") => Json(Login("t2", "h1", T0.AddMinutes(25))),
        _ => Json("{}"),
    });

    [Fact]
    public async Task SignInThenANewSessionResumesFromTheSavedToken()
    {
        var server = Server();
        var api = new HubApi("https://api.example", server);
        var store = TempStore();
        // The clock stays at T0, so t1, which expires ten minutes later, is still fresh.
        var first = new HubSession(api, store, () => T0);

        // The recorded body shows the email trimmed while the password keeps its inner space.
        await first.SignInAsync("  ana@site.example ", "pass word", remember: true);

        Assert.True(first.SignedIn);
        Assert.Equal("Ana", first.User!.Name);
        Assert.Contains("\"email\":\"ana@site.example\",\"password\":\"pass word\"", server.Sent[0].Body);
        // remember: true saves the hub token h1, not the product token.
        Assert.Equal("h1", store.Load());

        var next = new HubSession(api, store, () => T0);
        // Resume refreshes with the saved h1, and the reply carries t2 and the user, so the new
        // session works without logging in again.
        Assert.True(await next.ResumeAsync());
        Assert.Equal("t2", await next.TokenAsync());
        Assert.Equal("ana@site.example", next.User!.Email);
    }

    [Fact]
    public async Task FailuresBecomeHubExceptionsWithTheServersWords()
    {
        var server = new FakeServer((_, _) => Error(HttpStatusCode.Unauthorized, "BAD_LOGIN", "Wrong email or password."));
        var api = new HubApi("https://api.example", server);

        var refused = await Assert.ThrowsAsync<HubException>(() => api.LoginAsync("a", "b", "pc"));
        Assert.Equal(("BAD_LOGIN", "Wrong email or password.", 401), (refused.Code, refused.Message, refused.Status));

        // For 429 the test expects a fixed client-side message in place of the server's text,
        // while the code is kept.
        server.Answer = (_, _) => Error(HttpStatusCode.TooManyRequests, "SLOW_DOWN", "whatever");
        var busy = await Assert.ThrowsAsync<HubException>(() => api.CatalogAsync());
        Assert.Equal(("SLOW_DOWN", "Too many attempts. Please wait a few minutes and try again.", 429),
            (busy.Code, busy.Message, busy.Status));

        // An error body that is not JSON falls back to code ERROR with the HTTP status.
        server.Answer = (_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>") };
        var plain = await Assert.ThrowsAsync<HubException>(() => api.ConfigAsync());
        Assert.Equal(("ERROR", 502), (plain.Code, plain.Status));

        // A 200 reply that is not valid JSON gives BAD_REPLY.
        server.Answer = (_, _) => Json("<html>");
        Assert.Equal("BAD_REPLY", (await Assert.ThrowsAsync<HubException>(() => api.ConfigAsync())).Code);

        // A thrown HttpRequestException becomes a network HubException with status 0.
        server.Answer = (_, _) => throw new HttpRequestException("offline");
        var network = await Assert.ThrowsAsync<HubException>(() => api.ProductsAsync("t"));
        Assert.True(network.IsNetwork);
        Assert.Equal(0, network.Status);
    }

    [Fact]
    public async Task TheProductTokenIsRenewedWhenThreeMinutesOrLessAreLeft()
    {
        var server = Server();
        var now = T0;
        var session = new HubSession(new HubApi("https://api.example", server), TempStore(), () => now);
        await session.SignInAsync("ana@site.example", "pw");

        // t1 expires at T0+10 min. One second before T0+7 min, slightly more than three minutes
        // remain, so t1 is reused and only the login request has been sent.
        now = T0.AddMinutes(7).AddSeconds(-1);
        Assert.Equal("t1", await session.TokenAsync());
        Assert.Single(server.Sent);

        // At exactly T0+7 min, three minutes remain, which already counts as renewal time, so a
        // refresh with h1 returns t2.
        now = T0.AddMinutes(7);
        Assert.Equal("t2", await session.TokenAsync());
        Assert.Contains("\"hubToken\":\"h1\"", server.Sent[1].Body);
    }

    [Fact]
    public async Task ARefusedRefreshEndsTheSessionButANetworkFailureKeepsIt()
    {
        var server = Server();
        var store = TempStore();
        var now = T0;
        var session = new HubSession(new HubApi("https://api.example", server), store, () => now);
        await session.SignInAsync("ana@site.example", "pw");
        // One minute before expiry, so TokenAsync has to refresh.
        now = T0.AddMinutes(9);

        server.Answer = (_, _) => throw new HttpRequestException("offline");
        Assert.True((await Assert.ThrowsAsync<HubException>(() => session.TokenAsync())).IsNetwork);
        // A second session resuming from the same store also fails as a network error; neither
        // failure signs out or clears the saved token.
        Assert.True((await Assert.ThrowsAsync<HubException>(() => new HubSession(
            new HubApi("https://api.example", server), store).ResumeAsync())).IsNetwork);
        Assert.True(session.SignedIn);
        Assert.Equal("h1", store.Load());

        // A refused refresh becomes HUB_SESSION_ENDED carrying the server's message. It signs the
        // session out and clears the store, and later calls fail with the same code.
        server.Answer = (_, _) => Error(HttpStatusCode.Unauthorized, "HUB_TOKEN_REVOKED", "You were signed out.");
        var ended = await Assert.ThrowsAsync<HubException>(() => session.TokenAsync());
        Assert.Equal(("HUB_SESSION_ENDED", "You were signed out.", 401), (ended.Code, ended.Message, ended.Status));
        Assert.False(session.SignedIn);
        Assert.Null(store.Load());
        Assert.Equal("HUB_SESSION_ENDED", (await Assert.ThrowsAsync<HubException>(() => session.TokenAsync())).Code);
    }

    [Fact]
    public async Task ARevokedSavedSessionIsForgottenAtResume()
    {
        var store = TempStore();
        store.Save("old");
        var server = new FakeServer((_, _) => Error(HttpStatusCode.Unauthorized, "HUB_TOKEN_REVOKED", "Signed out."));
        var session = new HubSession(new HubApi("https://api.example", server), store);

        // The revoked token is deleted, so the second resume has nothing to refresh and sends no
        // request, leaving a single entry in Sent.
        Assert.False(await session.ResumeAsync());
        Assert.Null(store.Load());
        Assert.False(await session.ResumeAsync());
        Assert.Single(server.Sent);
    }

    [Fact]
    public async Task SignOutWorksOfflineAndSignOutEverywhereNeedsTheServer()
    {
        var server = Server();
        var store = TempStore();
        var session = new HubSession(new HubApi("https://api.example", server), store, () => T0);
        await session.SignInAsync("ana@site.example", "pw");

        server.Answer = (_, _) => throw new HttpRequestException("offline");
        // Signing out everywhere needs the server; offline it throws and leaves the session and
        // the saved token as they were.
        await Assert.ThrowsAsync<HubException>(() => session.SignOutEverywhereAsync());
        Assert.True(session.SignedIn);
        Assert.Equal("h1", store.Load());

        server.Answer = (_, _) => Json("{}");
        await session.SignOutEverywhereAsync();
        // The logout-all request carries the product token t1 as its Authorization parameter.
        Assert.Equal(("/api/hub/logout-all", "t1"),
            (server.Sent[^1].Request.RequestUri!.AbsolutePath, server.Sent[^1].Request.Headers.Authorization!.Parameter));
        Assert.False(session.SignedIn);
        Assert.Null(store.Load());

        // Restores the default answers so a new sign-in succeeds.
        server.Answer = Server().Answer;
        await session.SignInAsync("ana@site.example", "pw");
        server.Answer = (_, _) => throw new HttpRequestException("offline");
        // Plain sign-out succeeds offline and clears local state, yet h1 is still in the last
        // request it attempted.
        await session.SignOutAsync();
        Assert.False(session.SignedIn);
        Assert.Null(store.Load());
        Assert.Contains("\"hubToken\":\"h1\"", server.Sent[^1].Body);
    }

    [Fact]
    public async Task KeepMeSignedInSavesOrForgetsTheSession()
    {
        var store = TempStore();
        var session = new HubSession(new HubApi("https://api.example", Server()), store, () => T0);

        // With no session yet, Remember(true) has nothing to save and leaves Remembered false.
        session.Remember(true);
        Assert.False(session.Remembered);

        await session.SignInAsync("ana@site.example", "pw", remember: false);
        Assert.False(session.Remembered);
        // Turning remember on after sign-in saves h1 at once; turning it off clears Remembered
        // without signing out.
        session.Remember(true);
        Assert.Equal("h1", store.Load());
        session.Remember(false);
        Assert.False(session.Remembered);
        Assert.True(session.SignedIn);
    }
}
