// Stand-in for the service's HTTP API (https://api.client.example/ in the app), which cannot be had.
// An ASP.NET Core minimal API on 127.0.0.1 that keeps accounts, sessions, devices and codes in memory
// (ApiState) and computes every answer from the request and that state. The wire rules (headers, the
// error body, the codes) are the ones written at the top of Gartevan.Data/src/Network/ApiClient.cs.
// Run: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Gartevan.Stubs.ApiServer;

public static class ApiServerHost
{
    public static async Task Main(string[] args)
    {
        var app = Build(args, new ApiState());
        await app.RunAsync();
    }

    /// <summary>Starts the stand-in in this process on 127.0.0.1 (port 0 = a free one).</summary>
    public static async Task<RunningApiServer> StartAsync(int port = 0, ApiState? state = null)
    {
        state ??= new ApiState();
        var app = Build(["--urls", $"http://127.0.0.1:{port}"], state);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new RunningApiServer(app, new Uri(address.TrimEnd('/') + "/"), state);
    }

    private static WebApplication Build(string[] args, ApiState state)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(state);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        Map(app);
        return app;
    }

    /// <summary>Every area's endpoints: one line per area.</summary>
    private static void Map(WebApplication app)
    {
        AccountEndpoints.Map(app);
        MembershipEndpoints.Map(app);
        VpnEndpoints.Map(app);
        BrowserEndpoints.Map(app);
        TestEndpoints.Map(app);
    }
}

public sealed class RunningApiServer(WebApplication app, Uri baseAddress, ApiState state) : IAsyncDisposable
{
    public Uri BaseAddress { get; } = baseAddress;
    public ApiState State { get; } = state;
    public async ValueTask DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); }
}
