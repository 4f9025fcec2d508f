using GarraTix.Services.Licensing;

namespace ObneMex;

/// <summary>
/// The signed-in account. Holds the long-lived hub token, and keeps a short-lived product token
/// for talking to the VELTERIO server, renewing it when less than a few minutes of life are left.
///
/// The one token that is ever stored is the long-lived hub token; the short-lived product token is
/// always fetched fresh with it. Signing out deletes the stored token at once.
/// </summary>
internal sealed class HubSession
{
    private readonly IHubApi api;
    private readonly SecureStore store;
    private readonly Func<DateTimeOffset> now;

    private string? hubToken;
    private string? token;
    private DateTimeOffset tokenExpires;

    internal HubSession(IHubApi api, SecureStore? store = null, Func<DateTimeOffset>? now = null)
    {
        this.api = api;
        // The store path comes from LicensingConfig, not from DataDir.
        this.store = store ?? new SecureStore(LicensingConfig.HubSessionPath);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    internal HubUser? User { get; private set; }
    internal bool SignedIn => User is not null;

    /// <summary>
    /// Applies the "keep me signed in" choice at once: keep saves the current session, if there
    /// is one; otherwise the saved session is forgotten.
    /// </summary>
    internal void Remember(bool keep)
    {
        // Keeping with no session signed in changes nothing; only turning the choice off clears
        // the store.
        if (keep && hubToken is not null) store.Save(hubToken);
        else if (!keep) store.Clear();
    }

    /// <summary>Restore a remembered session without asking for the password again.</summary>
    internal async Task<bool> ResumeAsync()
    {
        // The loaded token is held even if the refresh below fails on the network, so a later
        // TokenAsync can try again.
        hubToken = store.Load();
        if (hubToken is null) return false;
        try
        {
            Accept(await api.RefreshAsync(hubToken).ConfigureAwait(false));
            return true;
        }
        catch (HubException ex) when (!ex.IsNetwork)
        {
            Forget(); // Logged out elsewhere (or expired) — ask for the password again.
            return false;
        }
    }

    internal async Task SignInAsync(string email, string password, bool remember = true)
    {
        // The email is trimmed but the password is sent exactly as typed.
        var reply = await api.LoginAsync(email.Trim(), password, Environment.MachineName)
            .ConfigureAwait(false);
        Accept(reply, remember);
    }

    internal async Task SignInWithGoogleAsync(GoogleCode code, bool remember = true)
    {
        var reply = await api.LoginGoogleAsync(code.Code, code.Verifier, code.RedirectUri,
            Environment.MachineName).ConfigureAwait(false);
        Accept(reply, remember);
    }

    private void Accept(LoginReply reply, bool remember)
    {
        hubToken = reply.HubToken;
        if (remember) store.Save(reply.HubToken);
        else store.Clear();
        token = reply.Token;
        tokenExpires = reply.ExpiresAt;
        User = reply.User;
    }

    /// <summary>Whether a session is saved — what the sign-in page's box is shown with.</summary>
    internal bool Remembered => store.Load() is not null;

    /// <summary>
    /// Signs this account out on every device.
    /// </summary>
    internal async Task SignOutEverywhereAsync()
    {
        // The bearer is fetched first. If it has to be renewed and that fails, the local session
        // is already forgotten before the logout call is made.
        await api.LogoutAllAsync(await TokenAsync().ConfigureAwait(false)).ConfigureAwait(false);
        // Only reached when the server call succeeds; a failure leaves this device signed in.
        Forget();
    }

    internal async Task SignOutAsync()
    {
        var held = hubToken;
        // Local state is cleared before the server call, so the user is signed out here even if
        // the server cannot be reached.
        Forget();
        if (held is not null)
        {
            try { await api.LogoutAsync(held).ConfigureAwait(false); }
            catch (HubException) { /* The server's own expiry ends an unrefreshed session anyway. */ }
        }
    }

    /// <summary>The bearer for a VELTERIO server call; renewed a little before it lapses.</summary>
    internal async Task<string> TokenAsync()
    {
        // A token with three minutes or less left is renewed, so a call that is still in flight
        // does not hit an expiry.
        if (token is not null && tokenExpires - now() > TimeSpan.FromMinutes(3)) return token;
        if (hubToken is null) throw new HubException("HUB_SESSION_ENDED", "Please sign in to VELTERIO.", 0);
        try
        {
            Accept(await api.RefreshAsync(hubToken).ConfigureAwait(false));
        }
        catch (HubException ex) when (!ex.IsNetwork)
        {
            Forget();
            // The original status is kept, but the code becomes HUB_SESSION_ENDED so callers can
            // send the user back to sign-in.
            throw new HubException("HUB_SESSION_ENDED", ex.Message, ex.Status);
        }
        return token!;
    }

    /// <summary>
    /// A refresh keeps the same hub token and does not touch the store.
    /// </summary>
    private void Accept(RefreshReply reply)
    {
        token = reply.Token;
        tokenExpires = reply.ExpiresAt;
        User = reply.User;
    }

    private void Forget()
    {
        hubToken = null;
        token = null;
        User = null;
        store.Clear();
    }
}
