/*
 * Declares the server calls the desktop app depends on: sign-in by password or by a Google code
 * with its verifier, config and catalog reads, token refresh and logout, product lists, download
 * links, starting a trial and downloading a file to a path, each cancellable through an optional
 * token.
 */
namespace ObneMex;

internal interface IHubApi
{
    Task<LoginReply> LoginAsync(string email, string password, string deviceName, CancellationToken cancel = default);
    Task<LoginReply> LoginGoogleAsync(string code, string codeVerifier, string redirectUri, string deviceName, CancellationToken cancel = default);
    Task<HubConfig> ConfigAsync(CancellationToken cancel = default);
    Task<CatalogReply> CatalogAsync(CancellationToken cancel = default);
    Task LogoutAllAsync(string token, CancellationToken cancel = default);
    Task<RefreshReply> RefreshAsync(string hubToken, CancellationToken cancel = default);
    Task LogoutAsync(string hubToken, CancellationToken cancel = default);
    Task<ProductsReply> ProductsAsync(string token, CancellationToken cancel = default);
    Task<DownloadReply> DownloadLinkAsync(string token, int? build, CancellationToken cancel = default);
    Task StartTrialAsync(string token, CancellationToken cancel = default);
    /// <summary>
    /// Progress is nullable, so callers that show no progress can pass null.
    /// </summary>
    Task DownloadFileAsync(string url, string path, IProgress<double>? progress, CancellationToken cancel = default);
}
