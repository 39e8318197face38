/*
 * Loads the host's identity from a key store. It creates and saves a new uppercase GUID id when
 * the stored one is missing, empty or unparsable, and a new USB signer when none can be restored.
 * The name falls back to the machine name, and the kind is always windows.
 */
using System.Text;
using LanmeRia.Wire;

namespace LanmeRia.Core;

public sealed class HostIdentity : IHostIdentity
{
    public const string IdKey = "host-id";
    public const string SignerKey = "usb-signer";
    public const string WindowsKind = "windows";

    private HostIdentity(string id, string name, UsbSigner signer)
    {
        Id = id;
        Name = name;
        Signer = signer;
    }

    public string Id { get; }
    public string Name { get; }
    public string Kind => WindowsKind;
    public UsbSigner Signer { get; }

    public static HostIdentity LoadOrCreate(IKeyStore keys, string? name = null)
    {
        var raw = keys.Load(IdKey);
        var id = raw is { Length: > 0 } ? Encoding.UTF8.GetString(raw) : null;
        if (id is null || !Guid.TryParse(id, out _))
        {
            id = Guid.NewGuid().ToString("D").ToUpperInvariant();
            keys.Save(IdKey, Encoding.UTF8.GetBytes(id));
        }

        var storedKey = keys.Load(SignerKey);
        var signer = storedKey is not null ? UsbSigner.FromPrivate(storedKey) : null;
        // A missing stored key or a null result from FromPrivate leads to a fresh signer, which is
        // saved so later loads reuse it.
        if (signer is null)
        {
            signer = UsbSigner.Create();
            keys.Save(SignerKey, signer.PrivateRaw);
        }
        return new HostIdentity(id, name ?? Environment.MachineName, signer);
    }
}
