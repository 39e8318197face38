using Microsoft.Win32;

namespace LanmeRia.Host;

/// <summary>Reads whether the LanmeRia Camera COM object is registered.</summary>
/// <remarks>
/// The object is looked up at its CLSID under HKLM; it counts as installed only when the registered
/// server file exists.
/// </remarks>
public static class CameraRegistration
{
    /// <summary>
    /// The CLSID is written in braces and upper case, matching how the COM key is named under
    /// CLSID.
    /// </summary>
    public static string Key =>
        @"SOFTWARE\Classes\CLSID\" + FrameShareLayout.CameraClsid.ToString("B").ToUpperInvariant() + @"\InprocServer32";

    /// <summary>True when the registration names a COM object that is really there.</summary>
    public static bool IsInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(Key);
            // The default value of InprocServer32 is the server path. A key that is present but
            // points to a missing file counts as not installed.
            return key?.GetValue(null) is string path && File.Exists(path);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Registry access that is denied or fails is read as not installed, not as an error.
            return false;
        }
    }
}
