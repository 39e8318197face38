using System.Diagnostics;
using System.Security.Principal;

namespace LanmeRia.Host;

/// <summary>Who this process runs as, and where.</summary>
internal static class RunningAs
{
    /// <summary>The LocalSystem account, as an installer's service step runs.</summary>
    public static bool System
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }

    /// <summary>With an administrator's full token, as from an installer run as administrator.</summary>
    public static bool Elevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>On a user's desktop: an interactive process outside session 0.</summary>
    public static bool InteractiveDesktop
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return Environment.UserInteractive && process.SessionId != 0;
        }
    }
}
