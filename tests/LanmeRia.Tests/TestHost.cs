using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LanmeRia.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeRia.Tests;

/// <summary>A headless host as <c>Headless.RunAsync</c> builds it, on ephemeral ports, with a phone played over HTTP.</summary>
internal sealed class TestHost : IAsyncDisposable
{
    private readonly string state = Directory.CreateTempSubdirectory("lanmeria-").FullName;

    public HttpClient Http { get; } = new();

    public HostRuntime Runtime { get; }

    private TestHost(HostOptions options)
    {
        var paths = HostPaths.For(state);
        Runtime = new HostRuntime(options with { State = state }, new HostLog(paths.Log, echo: false), paths);
    }

    /// <summary>Started; the usbmux daemon at <paramref name="mux"/>, or at a closed port.</summary>
    public static async Task<TestHost> StartAsync(IPEndPoint? mux = null)
    {
        var host = new TestHost(new HostOptions
        {
            Headless = true, NoCamera = true, CommandPort = 0, FramePort = 0, AudioPort = 0,
            Mux = mux ?? new IPEndPoint(IPAddress.Loopback, 1),
        });
        await host.Runtime.StartAsync();
        return host;
    }

    public string Commands(string path) => $"http://127.0.0.1:{Runtime.CommandServer.Port}{path}";

    /// <summary>Pairs a phone with the code showing; its token and the pair reply.</summary>
    public async Task<(string Token, JsonElement Reply)> PairAsync(string phoneId, string name = "Test Phone")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Commands("/pair"));
        request.Headers.Add("X-LanmeRia-Code", Runtime.Desk.ShowCode());
        request.Headers.Add("X-LanmeRia-Phone-Id", phoneId);
        request.Headers.Add("X-LanmeRia-Phone-Name", name);
        using var response = await Http.SendAsync(request);
        var reply = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (reply.GetProperty("token").GetString()!, reply);
    }

    public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string url, string token, byte[]? body = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : new ByteArrayContent(body) };
        request.Headers.Add("X-LanmeRia-Token", token);
        using var response = await Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public async ValueTask DisposeAsync()
    {
        await Runtime.DisposeAsync();
        Http.Dispose();
        Directory.Delete(state, recursive: true);
    }
}
