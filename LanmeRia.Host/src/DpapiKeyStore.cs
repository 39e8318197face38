using System.Security.Cryptography;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// The host's keys in Core's <see cref="FileKeyStore"/> files, each sealed with DPAPI for the current user: a copy
/// of the files is no use on another account or machine.
/// </summary>
public sealed class DpapiKeyStore(string directory, Action<string>? log) : IKeyStore
{
    private readonly FileKeyStore files = new(directory);

    /// <summary>The opened key; null when there is none, or when it will not open (then a new one is made).</summary>
    public byte[]? Load(string name)
    {
        if (files.Load(name) is not { } sealedKey) return null;
        try
        {
            return ProtectedData.Unprotect(sealedKey, null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException error)
        {
            log?.Invoke($"keys: {name} will not open ({error.Message}); a new one is made");
            return null;
        }
    }

    public void Save(string name, byte[] data) =>
        files.Save(name, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
}
