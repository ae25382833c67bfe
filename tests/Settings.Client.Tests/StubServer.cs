using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ProtoBuf.Grpc;
using Settings.Client.Abstractions;
using Settings.Server;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Client.Contracts.Services;

namespace Settings.Client.Tests;

/// <summary>
/// The stand-in settings server on 127.0.0.1 and a free port, serving TestSettings.json.
/// </summary>
internal sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app)
    {
        _app = app;
    }

    public string Address => _app.Urls.Single();

    /// <summary>
    /// Starts the server, by default on a free port with TestSettings.json; with reverseBatches,
    /// it answers each batch in reverse order.
    /// </summary>
    public static async Task<StubServer> StartAsync(
        string address = "http://127.0.0.1:0", string? settingsFile = null, bool reverseBatches = false)
    {
        string[] args = [
            "--urls", address,
            "--SettingsFile", settingsFile ?? Path.Combine(AppContext.BaseDirectory, "TestSettings.json"),
            "--Logging:LogLevel:Default", "Warning"];
        var app = reverseBatches ? SettingsServer.Build<ReversingValuesService>(args) : SettingsServer.Build(args);
        await app.StartAsync();
        return new StubServer(app);
    }

    /// <summary>
    /// The stand-in's answers with each batch's results in reverse order, as a server that keeps
    /// no request order may send them.
    /// </summary>
    private sealed class ReversingValuesService(IReadOnlyList<SettingsEntry> entries) : IValuesService
    {
        private readonly ValuesService _inner = new(entries);

        public Task<GetValueResponse> GetValueAsync(GetValueRequest request, CallContext context = default) =>
            _inner.GetValueAsync(request, context);

        public async Task<GetBatchValuesResponse> GetBatchValuesAsync(GetBatchValuesRequest request, CallContext context = default)
        {
            var response = await _inner.GetBatchValuesAsync(request, context);
            response.Results.Reverse();
            return response;
        }
    }

    /// <summary>
    /// A container with the chain that AddSettingsClient builds, for the server at an address and
    /// with any further options.
    /// </summary>
    public static ServiceProvider CreateProvider(string address, Action<Configuration.SettingsClientOptions>? configure = null) =>
        new ServiceCollection().AddLogging().AddSettingsClient(Configure(address) + configure).Services.BuildServiceProvider();

    /// <summary>
    /// Services registered as a caller who builds its own chain registers them, before the With*
    /// calls on a new SettingsClientBuilder.
    /// </summary>
    public static ServiceCollection OwnChainServices(string address)
    {
        var services = new ServiceCollection();
        services.AddLogging().Configure(Configure(address));
        services.AddSingleton<SettingsClient>();
        services.AddSingleton<ISettingsClient>(sp => sp.GetRequiredService<SettingsClient>());
        return services;
    }

    /// <summary>
    /// The options, as a caller of the client sets them, for the server at an address.
    /// </summary>
    public static Action<Configuration.SettingsClientOptions> Configure(string address) => options =>
    {
        options.ServerAddress = address;
        options.Environment = "dev";
        options.JsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    };

    public Task StopAsync() => _app.StopAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
