/*
 * Checks that AddSettingsClient makes the resolved ISettingsClient a chain of decorators with
 * SettingsClient at its end. It also checks that disposing the container leaves the SettingsClient
 * unusable.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Settings.Client.Abstractions;
using Settings.Client.Decorators;
using Settings.Client.Resilience;
using Settings.Client.Telemetry;
using Settings.Server.Grpc.Client.Contracts.Models;

namespace Settings.Client.Tests;

public sealed class RegistrationTests
{
    [Fact]
    public async Task AddSettingsClient_ChainsTelemetryResilienceAndCache_AndTheContainerDisposesTheChannel()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSettingsClient("http://127.0.0.1:1", "dev");
        var provider = services.BuildServiceProvider();

        var chain = new List<Type>();
        for (object? client = provider.GetRequiredService<ISettingsClient>(); client is not null;)
        {
            chain.Add(client.GetType());
            // Walks the chain by reading each decorator's private _innerClient field.
            // SettingsClient has no such field, so GetField gives null, the client becomes null
            // and the loop ends.
            client = client.GetType()
                .GetField("_innerClient", BindingFlags.NonPublic | BindingFlags.Instance)?
                .GetValue(client);
        }
        Assert.Equal(
            [typeof(TelemetrySettingsClient), typeof(ResilienceSettingsClient), typeof(CachedSettingsClient), typeof(SettingsClient)],
            chain);

        var settingsClient = provider.GetRequiredService<SettingsClient>();
        // After the container is disposed, any call on the SettingsClient it built throws
        // ObjectDisposedException.
        await provider.DisposeAsync();
        await Assert.ThrowsAsync<ObjectDisposedException>(
            () => settingsClient.CallBatchValuesAsync(new GetBatchValuesRequest()));
    }
}
