namespace LanmeRia.Core;

/// <summary>
/// A connect through usbmux that did not reach the phone's port: why, and for a refused
/// Connect, the Result number the daemon answered.
/// </summary>
public sealed class MuxConnectException(MuxFailure failure, string message, int? result = null) : Exception(message)
{
    public MuxFailure Failure { get; } = failure;

    public int? Result { get; } = result;
}
