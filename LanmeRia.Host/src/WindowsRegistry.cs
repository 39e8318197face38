/*
 * Reads one string value from a registry key, giving null when the key is missing or the value is
 * not a string.
 */
using Microsoft.Win32;

namespace LanmeRia.Host;

/// <summary>The only registry reads the advice makes.</summary>
public sealed class WindowsRegistry : IRegistryValues
{
    public string? Read(RegistryHive hive, string key, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var subKey = root.OpenSubKey(key);
        return subKey?.GetValue(name) as string;
    }
}
