namespace LanmeRia.Wire;

/// <summary>
/// The reading given to an invite URL: either the invite kept together with its route, or the
/// reason it was refused, and `Invite` is then null.
/// </summary>
public sealed record InviteReading
{
    InviteReading(HostInvite? invite, InviteRoute? route, InviteReason? reason)
    {
        Invite = invite;
        Route = route;
        Reason = reason;
    }

    public HostInvite? Invite { get; }

    public InviteRoute? Route { get; }

    public InviteReason? Reason { get; }

    /// <summary>
    /// Kept and Refused are the only ways to build a reading, so exactly one of Invite and Reason
    /// is set, and Route is set only alongside Invite.
    /// </summary>
    internal static InviteReading Kept(HostInvite invite, InviteRoute route) => new(invite, route, null);

    internal static InviteReading Refused(InviteReason reason) => new(null, null, reason);
}
