/*
 * Tests the client's cache through service providers wired to StubServer. A cached read survives
 * the server stopping, a provider with caching off goes back to the server every time, and entries
 * leave the cache after the configured duration or are refused once the entry limit is reached.
 * The tests check cache keys directly through ISettingsCache, in the forms checkout,
 * checkout_tenant_acme and checkout_v1.
 */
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
        // Stopping the server before the second read leaves only the cache to answer it.
        // Assert.Same then shows that the very same SettingValue object comes back, not a freshly
        // deserialized one.
        await server.StopAsync();
        var second = await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");

        Assert.True(provider.GetRequiredService<ISettingsCache>()
            .TryGet<SettingValue<ReadTests.Checkout>>("checkout_tenant_acme", out _));
        Assert.True(second.IsSuccess);
        Assert.Same(first.Value, second.Value);
    }

    [Fact]
    public async Task AddSettingsClient_WithCachingDisabled_SendsASecondReadToTheServer_WhereTheDefaultChainAnswersFromItsCache()
    {
        // This is a plain var, not await using, because server is replaced by a second server at
        // the same address, and each one is disposed by hand.
        var server = await StubServer.StartAsync();
        var address = server.Address;
        await using var cached = StubServer.CreateProvider(address);
        await using var uncached = StubServer.CreateProvider(address, options => options.EnableCaching = false);
        Task<SettingValueResult<ReadTests.Checkout>> Read(ServiceProvider provider) =>
            provider.GetRequiredService<ISettingsClient>().GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", version: 1);

        // Both providers first read maxItems 5, which puts the version 1 entry into the cached
        // provider's cache.
        Assert.Equal((5, 5), ((await Read(cached)).Value!.Value.MaxItems, (await Read(uncached)).Value!.Value.MaxItems));
        await server.DisposeAsync();
        var settingsFile = Path.GetTempFileName();
        File.WriteAllText(settingsFile, """
            [{ "environment": "dev", "feature": "checkout", "version": 1, "scopeKey": "global", "scopeValue": "global", "value": { "maxItems": 7 } }]
            """);
        server = await StubServer.StartAsync(address, settingsFile);
        // The restarted server holds maxItems 7. The cached provider still answers 5 from its
        // cache, while the uncached one fetches 7.
        Assert.Equal((5, 7), ((await Read(cached)).Value!.Value.MaxItems, (await Read(uncached)).Value!.Value.MaxItems));

        await server.DisposeAsync();
        File.Delete(settingsFile);
        // With the server gone and nothing cached, the uncached provider returns a failed result
        // rather than throwing, and its message names the feature.
        Assert.Equal("Server unavailable and no cached value for feature 'checkout'", (await Read(uncached)).ErrorMessage);
    }

    [Fact]
    public async Task AddSettingsClient_HoldsACacheEntryForItsCacheDuration()
    {
        await using var server = await StubServer.StartAsync();
        await using var provider = StubServer.CreateProvider(
            server.Address, options => options.CacheDuration = TimeSpan.FromMilliseconds(500));
        var cache = provider.GetRequiredService<ISettingsCache>();

        await provider.GetRequiredService<ISettingsClient>().GetFeatureSettingsAsync<ReadTests.Checkout>("checkout");
        Assert.True(cache.TryGet<SettingValue<ReadTests.Checkout>>("checkout", out _));
        // One second is twice the 500 ms cache duration, which leaves the entry time to expire
        // before the second check.
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.False(cache.TryGet<SettingValue<ReadTests.Checkout>>("checkout", out _));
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

        // A read of checkout with no scope or version is cached under the bare key checkout, and
        // that entry has expired by the end of the one-second delay.
        await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout");
        Assert.True(Holds("checkout"));
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.False(Holds("checkout"));

        // The full cache refuses the second entry, and the compaction that this starts may then
        // drop the first, so the first is checked before.
        await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");
        Assert.True(Holds("checkout_tenant_acme"));
        await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", version: 1);
        Assert.False(Holds("checkout_v1"));
    }
}
