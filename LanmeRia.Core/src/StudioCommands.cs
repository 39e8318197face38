/*
 * Splits one shell line into words, matches it against the command forms listed in Words, and
 * applies the first match to the studio model; any other line returns false without touching the
 * model.
 */
using System;
using System.Globalization;

namespace LanmeRia.Core;

/// <summary>The words the shell knows, so that the help and the parser cannot disagree.</summary>
public static class StudioCommands
{
    public const string Words = "camera <id> on|off, layout <name>, cut <n>, uncut or corner <name>";

    public static bool TryApply(StudioModel studio, string line)
    {
        ArgumentNullException.ThrowIfNull(studio);
        ArgumentNullException.ThrowIfNull(line);
        // Empty entries are dropped, so repeated spaces between words still give a clean list for
        // the patterns below; the word matches are case-sensitive.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        switch (words)
        {
            case ["camera", var id, "on" or "off"]:
                studio.SetCamera(id, words[2] == "on");
                return true;
            // An unknown name fails the guard and falls through to false rather than throwing.
            case ["layout", var name] when StudioNames.Layout(name) is { } layout:
                studio.SetLayout(layout);
                return true;
            case ["corner", var name] when StudioNames.CornerNamed(name) is { } corner:
                studio.SetCorner(corner);
                return true;
            // NumberStyles.None accepts digits only, so "-1", "+2" or a number beyond int range
            // fail and return false.
            case ["cut", var n] when int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var picture):
                studio.Cut(picture);
                return true;
            case ["uncut"]:
                studio.Uncut();
                return true;
            default:
                return false;
        }
    }
}
