using Microsoft.Extensions.DependencyInjection;
using Settings.Client.Abstractions;
using Settings.Client.Abstractions.Models;
using Settings.Client.Caching;
using Settings.Client.Configuration;

namespace Settings.Client.Tests;

public sealed class CachingTests
{
    [Fact]
    public async Task DefaultChain_AnswersASecondReadFromItsCache_AfterTheServerHasStopped()
    {
        await using var server = await StubServer.StartAsync();
        await using var provider = StubServer.CreateProvider(server.Address);
        var client = provider.GetRequiredService<ISettingsClient>();

        var first = await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");
        await server.StopAsync();
        var second = await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");

        Assert.True(provider.GetRequiredService<ISettingsCache>()
            .TryGet<SettingValue<ReadTests.Checkout>>("checkout_tenant_acme", out _));
        Assert.True(second.IsSuccess);
        Assert.Same(first.Value, second.Value);
    }

    [Fact]
    public async Task WithCaching_UsesTheConfiguredExpirationAndEntryLimit()
    {
        await using var server = await StubServer.StartAsync();
        var services = StubServer.OwnChainServices(server.Address);
        new SettingsClientBuilder(services).WithCaching(options =>
        {
            options.DefaultExpiration = TimeSpan.FromMilliseconds(500);
            options.MaxCacheSize = 1;
        });
        await using var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<ISettingsClient>();
        var cache = provider.GetRequiredService<ISettingsCache>();
        bool Holds(string key) => cache.TryGet<SettingValue<ReadTests.Checkout>>(key, out _);

        await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout");
        Assert.True(Holds("checkout"));
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.False(Holds("checkout"));

        await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");
        await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", version: 1);
        Assert.True(Holds("checkout_tenant_acme"));
        Assert.False(Holds("checkout_v1"));
    }
}
