namespace LanmeRia.Host;

/// <summary>Picks the virtual cable's endpoints: LanmeRia plays into <see cref="Input"/>, and other apps hear it from <see cref="Output"/>.</summary>
public static class VbCable
{
    public const string Adapter = "VB-Audio Virtual Cable";

    /// <summary>The speakers endpoint LanmeRia plays into.</summary>
    public const string Input = "CABLE Input";

    /// <summary>The microphone it becomes.</summary>
    public const string Output = "CABLE Output";

    /// <summary>Where the driver is downloaded.</summary>
    public const string Link = "https://vb-audio.com/Cable/";

    /// <summary><c>EndpointFormFactor.Speakers</c>.</summary>
    public const uint Speakers = 1;

    /// <summary>The speakers endpoint: the one with the known name, else the cable's one speakers endpoint.</summary>
    public static Endpoint? PickInput(IEnumerable<Endpoint> render)
    {
        // Endpoints on other adapters are never picked, even with a matching name.
        var cable = render.Where(IsCable).ToList();
        var named = cable.FirstOrDefault(e => e.Name.Equals(Input, StringComparison.OrdinalIgnoreCase));
        if (named != null) return named;

        // Without the name, only a single speakers endpoint of the cable is taken.
        var listed = cable.Where(e => e.FormFactor == Speakers).ToList();
        // Two or more unnamed speakers endpoints are ambiguous, so none is picked.
        return listed.Count == 1 ? listed[0] : null;
    }

    /// <summary>The microphone endpoint: the one named <see cref="Output"/>, else the one device with that adapter.</summary>
    public static Endpoint? PickOutput(IEnumerable<Endpoint> capture)
    {
        var cable = capture.Where(IsCable).ToList();
        // The name wins; otherwise the cable's only capture endpoint, and none when there are
        // several.
        return cable.FirstOrDefault(e => e.Name.Equals(Output, StringComparison.OrdinalIgnoreCase))
               ?? (cable.Count == 1 ? cable[0] : null);
    }

    /// <summary>An endpoint whose adapter Windows lists as the cable's.</summary>
    private static bool IsCable(Endpoint endpoint) =>
        string.Equals(endpoint.Adapter, Adapter, StringComparison.OrdinalIgnoreCase);

    /// <summary>One active audio endpoint: its device id, its Windows name, and the adapter Windows lists for it.</summary>
    public sealed record Endpoint(string Id, string Name, string? Adapter, uint? FormFactor);
}
