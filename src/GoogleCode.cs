namespace ObneMex;

// The result of a Google sign-in: the authorization code, the PKCE verifier and the
// redirect URI it was issued for.
sealed record GoogleCode(string Code, string Verifier, string RedirectUri);
