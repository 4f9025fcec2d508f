namespace ObneMex;

/// <summary>
/// A refusal or failure from the VELTERIO server, or from the Hub's own work, with a code that
/// callers branch on and a message fit to show the user. Status is the HTTP status, 0 when there was
/// no reply.
/// </summary>
internal sealed class HubException : Exception
{
    internal HubException(string code, string message, int status = 0) : base(message)
    {
        Code = code;
        Status = status;
    }

    internal string Code { get; }
    internal int Status { get; }

    /// <summary>The server could not be reached at all.</summary>
    internal bool IsNetwork => Code == "NETWORK";
}
