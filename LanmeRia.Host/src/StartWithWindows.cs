using System;
using Microsoft.Win32;

namespace LanmeRia.Host;

/// <summary>
/// Starting with Windows: the value <c>HKCU\...\Run\LanmeRia</c> holding the program's start command.
/// </summary>
public sealed class StartWithWindows
{
    /// <summary>
    /// The name of the value under the Run key; changing it would leave an older entry behind.
    /// </summary>
    public const string ValueName = "LanmeRia";

    public const string TrayFlag = "--tray";

    private readonly IRunKey key;
    private readonly string exePath;

    public StartWithWindows(IRunKey key, string exePath)
    {
        this.key = key;
        this.exePath = exePath;
    }

    /// <summary>What LanmeRia writes into the Run key: the program started with the <see cref="TrayFlag"/> flag.</summary>
    public string Command => "\"" + exePath + "\" " + TrayFlag;

    public bool IsOn
    {
        get
        {
            var value = key.Read(ValueName);

            // Only counts as on when the stored command launches this exe. An entry left by
            // another install path reads as off. Arguments are ignored.
            return value is not null && string.Equals(ExeOf(value), exePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Set(bool on)
    {
        if (on)
        {
            key.Write(ValueName, Command);
        }
        else
        {
            key.Delete(ValueName);
        }
    }

    /// <summary>
    /// The exe is the quoted part if the command starts with a quote, e.g. "\"C:\\A B\\c.exe\"
    /// --tray" gives C:\A B\c.exe. With no closing quote the rest of the text is used. Otherwise
    /// the exe is everything up to the first space.
    /// </summary>
    private static string ExeOf(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var quote = trimmed.IndexOf('"', 1);

            return quote < 0 ? trimmed[1..] : trimmed[1..quote];
        }

        var space = trimmed.IndexOf(' ', StringComparison.Ordinal);

        return space < 0 ? trimmed : trimmed[..space];
    }
}

/// <summary>Reading and writing one value of the Run key, kept apart from <see cref="HkcuRunKey"/> so the behaviour can be checked in tests.</summary>
public interface IRunKey
{
    string? Read(string name);

    void Write(string name, string value);

    void Delete(string name);
}

/// <summary><c>HKEY_CURRENT_USER</c>, not LocalMachine: the user can write to it without asking for administrator rights.</summary>
public sealed class HkcuRunKey : IRunKey
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? Read(string name)
    {
        using var run = Registry.CurrentUser.OpenSubKey(Key);

        return run?.GetValue(name) as string;
    }

    public void Write(string name, string value)
    {
        // Creates the key if it is missing, so writing also works on a profile that has no Run key
        // yet.
        using var run = Registry.CurrentUser.CreateSubKey(Key);
        run.SetValue(name, value, RegistryValueKind.String);
    }

    public void Delete(string name)
    {
        // Removing a missing key or value does nothing, so turning it off is harmless to repeat.
        using var run = Registry.CurrentUser.OpenSubKey(Key, writable: true);

        run?.DeleteValue(name, throwOnMissingValue: false);
    }
}
