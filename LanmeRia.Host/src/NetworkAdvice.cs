namespace LanmeRia.Host;

public static class NetworkAdvice
{
    public static Advice Current(IAdviceProbe probe, AdviceFailures? failures = null)
    {
        try
        {
            // The first matching cause wins: a public network comes before no network, the camera
            // privacy switch, then missing devices.
            Advice advice =
                probe.NetworkIsPublic() ? Advice.PublicNetwork :
                !probe.OnNetwork() ? Advice.NoNetwork :
                !probe.CameraAllowed() ? Advice.CameraPrivacyOff :
                !probe.AppleDevicesPresent() ? Advice.NoAppleDevices :
                Advice.None;
            failures?.Worked();
            return advice;
        }
        catch (Exception e) when (IsProbeFailure(e))
        {
            // A probe that fails gives no advice; the failure is logged once.
            failures?.Failed(e);
            return Advice.None;
        }
    }

    public static bool CameraAllowed(IAdviceProbe probe, AdviceFailures? failures = null)
    {
        try
        {
            bool allowed = probe.CameraAllowed();
            failures?.Worked();
            return allowed;
        }
        catch (Exception e) when (IsProbeFailure(e))
        {
            // A switch that cannot be read does not block the camera.
            failures?.Failed(e);
            // Unreadable settings count as allowed, so the camera is not blocked on a read
            // failure.
            return true;
        }
    }

    /// <summary>
    /// The exceptions a probe of the network, the registry or the devices can
    /// throw. Anything else means the advice code has a bug, and a bug is not a
    /// probe result, so it is not caught here.
    /// </summary>
    static bool IsProbeFailure(Exception e) =>
        e is System.Runtime.InteropServices.COMException or InvalidOperationException
            or UnauthorizedAccessException or IOException
            or System.Net.NetworkInformation.NetworkInformationException
            or System.Security.SecurityException or InvalidCastException;
}

/// <summary>
/// Reads the advice and the camera switches, each with its own once-only
/// failure log.
/// </summary>
public sealed class AdviceReader(IAdviceProbe probe, Action<string> log)
{
    readonly AdviceFailures advice = new(log, "this PC's settings");
    readonly AdviceFailures camera = new(log, "the camera switches");

    /// <summary>The advice on this PC and the camera switches, each read anew.</summary>
    public (Advice Advice, bool CameraAllowed) Read() =>
        (NetworkAdvice.Current(probe, advice), NetworkAdvice.CameraAllowed(probe, camera));

    /// <summary>A failure of the view built on this reader, logged like the advice's.</summary>
    public void Failed(Exception e) => advice.Failed(e);
}
