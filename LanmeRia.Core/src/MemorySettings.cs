/*
 * Keeps settings only in memory, as plain get-set properties with no storage behind them.
 */
namespace LanmeRia.Core;

public sealed class MemorySettings : ISettings
{
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public bool MirrorPicture { get; set; }
    public string? StudioScene { get; set; }
}
