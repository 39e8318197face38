namespace LanmeRia.Core;

/// <summary>A key store over flat files in one directory. The files are protected only by
/// the permissions of the directory they are written to.</summary>
public sealed class FileKeyStore : IKeyStore
{
    private readonly string directory;

    public FileKeyStore(string directory) => this.directory = directory;

    public byte[]? Load(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Save(string name, byte[] data)
    {
        Directory.CreateDirectory(directory);
        var path = PathOf(name);
        // Writes beside the target and then moves it over, so a reader never sees a half-written
        // key. A failed write leaves the old file.
        var aside = path + ".new";
        File.WriteAllBytes(aside, data);
        File.Move(aside, path, overwrite: true);
    }

    /// <summary>
    /// Throws ArgumentException for an empty name or any character but ASCII letters, digits, '-'
    /// or '_'.
    /// </summary>
    private string PathOf(string name)
    {
        // Only plain names are allowed, so no key can land outside the directory.
        if (name.Length == 0 || name.Any(c =>
            !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
            throw new ArgumentException("not a key name: " + name, nameof(name));
        return Path.Combine(directory, name);
    }
}
