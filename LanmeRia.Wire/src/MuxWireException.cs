namespace LanmeRia.Wire;

/// <summary>
/// A usbmux packet that is not what it should be: a damaged header, or a body
/// that does not parse.
/// </summary>
public sealed class MuxWireException(string message) : System.Exception(message);
