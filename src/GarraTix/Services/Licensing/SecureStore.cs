using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarraTix.Services.Licensing;

/// <summary>
/// One secret in one file, encrypted for the current Windows user (DPAPI). Where DPAPI does not
/// exist the bytes are written as they are.
/// </summary>
internal sealed class SecureStore
{
    private readonly string path;

    internal SecureStore(string path) => this.path = path;

    internal void Save(string secret)
    {
        byte[] data = Encoding.UTF8.GetBytes(secret);
        if (OperatingSystem.IsWindows())
            data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    /// <summary>The secret, or null when none is saved or it cannot be read.</summary>
    internal string? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            if (OperatingSystem.IsWindows())
                data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    internal void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
