using System.IO;

namespace GarraTix.Services.Licensing;

/// <summary>
/// Where the VELTERIO server is and where the signed-in session is kept, shared with the desktop app.
/// </summary>
internal static class LicensingConfig
{
    /// <summary>The VELTERIO server; the environment variable VELTERIO_SERVER_URL points it elsewhere.</summary>
    internal static string ServerUrl =>
        Environment.GetEnvironmentVariable("VELTERIO_SERVER_URL") is { Length: > 0 } url
            ? url : "https://api.example";

    /// <summary>The saved hub session, under %LOCALAPPDATA%\VELTERIO.</summary>
    internal static string HubSessionPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELTERIO", "hub-session.bin");
}
