using System.Reflection;

namespace LanmeRia.Host;

/// <summary>
/// The one trust root plan checking is allowed to use.
///
/// Bundled rather than read from Windows' own store, which holds ~200
/// CAs: being accepted where any of them signs is not checking.
/// https://www.apple.com/certificateauthority/
/// </summary>
public static class PlanRoot
{
    private const string Name = "AppleRootCA-G3.cer";

    /// <summary>Without the file the build is unusable, so checking must
    /// say so rather than quietly reporting "not on the account"; that
    /// message would be a lie about a thing checked nothing.</summary>
    public static byte[]? Load(Action<string>? log)
        => Load(typeof(PlanRoot).Assembly.GetManifestResourceStream(Name), log);

    /// <summary>The seam: a missing resource is reported once, naming the
    /// consequence, and nothing is returned rather than guessing.</summary>
    internal static byte[]? Load(Stream? resource, Action<string>? log)
    {
        // The stream is disposed even when it turns out empty.
        using (resource)
        {
            if (resource is not null)
            {
                using var memory = new MemoryStream();
                resource.CopyTo(memory);
                // An empty resource is handled like a missing one.
                if (memory.Length > 0) return memory.ToArray();
            }
        }
        // Reached both when the resource is absent and when it is empty; the message is logged on
        // every call that gets here.
        log?.Invoke($"plans: {Name} is not in the app, so no Duo or Studio plan can be checked");
        return null;
    }
}
