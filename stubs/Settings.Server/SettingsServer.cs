// Stand-in for the settings server, which can't be had here: a small ASP.NET Core host that
// serves IValuesService over HTTP/2 without TLS, from a JSON file of settings entries.
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using ProtoBuf.Grpc.Server;
using Settings.Server.Grpc.Client.Contracts.Services;

namespace Settings.Server;

/// <summary>
/// One entry of the settings file: a feature's settings in an environment, version and scope.
/// </summary>
public sealed record SettingsEntry(
    string Environment, string Feature, int Version, string ScopeKey, string ScopeValue, JsonElement Value);

/// <summary>
/// Builds the stand-in settings server.
/// </summary>
public static class SettingsServer
{
    /// <summary>
    /// Builds the server from command-line arguments: --urls sets the address, and the setting
    /// SettingsFile the settings file, by default settings.json beside the program.
    /// </summary>
    public static WebApplication Build(string[] args) => Build<ValuesService>(args);

    /// <summary>
    /// Builds the server as <see cref="Build(string[])"/> does, answering through TService.
    /// </summary>
    public static WebApplication Build<TService>(string[] args)
        where TService : class, IValuesService
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));

        var path = builder.Configuration["SettingsFile"] ?? Path.Combine(AppContext.BaseDirectory, "settings.json");
        var entries = JsonSerializer.Deserialize<List<SettingsEntry>>(File.ReadAllText(path), JsonSerializerOptions.Web)!;
        builder.Services.AddSingleton<IReadOnlyList<SettingsEntry>>(entries);
        builder.Services.AddCodeFirstGrpc();

        var app = builder.Build();
        app.MapGrpcService<TService>();
        return app;
    }
}
