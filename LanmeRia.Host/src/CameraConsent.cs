namespace LanmeRia.Host;

using Microsoft.Win32;

/// <summary>
/// Reads whether the Windows camera privacy switches deny camera access:
/// machine-wide, for the user, or for the user's desktop apps.
/// </summary>
public static class CameraConsent
{
    /// <summary>The camera's consent key.</summary>
    public const string Webcam =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    /// <summary>The subtree desktop apps' entries live under.</summary>
    public const string WebcamDesktopApps = $@"{Webcam}\NonPackaged";

    /// <summary>
    /// Any one of the three keys set to Deny refuses; a missing value allows.
    /// </summary>
    public static bool Allowed(IRegistryValues registry) =>
        !Denied(registry.Read(RegistryHive.LocalMachine, Webcam, "Value"))
        && !Denied(registry.Read(RegistryHive.CurrentUser, Webcam, "Value"))
        && !Denied(registry.Read(RegistryHive.CurrentUser, WebcamDesktopApps, "Value"));

    /// <summary>
    /// Case is ignored; anything but "Deny", null included, is not a denial.
    /// </summary>
    static bool Denied(string? value) =>
        string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);
}
