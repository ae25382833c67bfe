using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Settings.Client.Abstractions;
using Settings.Server;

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
    /// Starts the server, by default on a free port with TestSettings.json.
    /// </summary>
    public static async Task<StubServer> StartAsync(string address = "http://127.0.0.1:0", string? settingsFile = null)
    {
        var app = SettingsServer.Build([
            "--urls", address,
            "--SettingsFile", settingsFile ?? Path.Combine(AppContext.BaseDirectory, "TestSettings.json"),
            "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new StubServer(app);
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
