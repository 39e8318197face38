/*
 * Immutable snapshot of the cable link; None is the disconnected default with an empty phone name.
 */
namespace LanmeRia.Core;

public sealed record CableStatus(bool Connected, string PhoneName, bool AskingOwner)
{
    public static readonly CableStatus None = new(false, "", false);
}
