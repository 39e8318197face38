// Stand-in (net10.0 only) for the Host's DpapiKeyStore, which seals the keys with Windows' DPAPI:
// here the keys are plain files, through Core's FileKeyStore.
using LanmeRia.Core;

namespace LanmeRia.Host;

public sealed class DpapiKeyStore(string directory, Action<string>? log) : IKeyStore
{
    private readonly FileKeyStore files = new(directory);

    public byte[]? Load(string name) => files.Load(name);

    public void Save(string name, byte[] data)
    {
        log?.Invoke($"keys: {name} kept as a plain file (no DPAPI off Windows)");
        files.Save(name, data);
    }
}
