namespace LanmeRia.Core;

using LanmeRia.Wire;

/// <summary>
/// The host's pairing announcement.
/// </summary>
public static class PairingInvite
{
	/// <summary>
	/// The host's announcement, or null when there is no address to give a
	/// phone.
	/// </summary>
	public static HostInvite For(IHostIdentity identity, ushort commandPort,
		IReadOnlyList<string> addresses, string code) =>
		addresses.Count == 0
			? null
			: new HostInvite(identity.Name, identity.Id, code, commandPort,
				addresses, identity.Kind);
}
