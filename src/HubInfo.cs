using GarraTix.Services.Licensing;
using System.IO;

namespace ObneMex;

/// <summary>
/// Where the Hub lives and how it reaches the VELTERIO server.
/// </summary>
internal static class HubInfo
{
    /// <summary>
    /// The Hub's own data under %LOCALAPPDATA%\VELTERIO\Hub. %LOCALAPPDATA%, because builds are
    /// large and must not follow a roaming profile around.
    /// </summary>
    internal static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELTERIO", "Hub");

    internal static string Version { get; } = typeof(HubInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>
    /// The server address lives in LicensingConfig, shared with the desktop app.
    /// </summary>
    internal static string ServerUrl => LicensingConfig.ServerUrl;

    /// <summary>The public website.</summary>
    internal static string WebUrl => "https://downloads.example";

    /// <summary>Update feed for Velopack.</summary>
    internal static string UpdateFeed => WebUrl + "/hub/";
}
