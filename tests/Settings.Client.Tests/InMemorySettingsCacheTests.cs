/*
 * Checks that InMemorySettingsCache stores entries by key but reads them back by type: a string
 * stored under checkout is a miss, with a null out value, when asked for as List<string>, and a
 * hit when asked for as string.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Settings.Client.Caching;

namespace Settings.Client.Tests;

public sealed class InMemorySettingsCacheTests
{
    [Fact]
    public void TryGet_CountsAnEntryOfAnotherTypeAsAMiss()
    {
        using var cache = new InMemorySettingsCache(
            Options.Create(new MemoryCacheOptions()),
            Options.Create(new MemorySettingsCacheOptions()),
            NullLogger<InMemorySettingsCache>.Instance);
        cache.Set("checkout", "cached");

        Assert.False(cache.TryGet<List<string>>("checkout", out var wrongType));
        Assert.Null(wrongType);
        Assert.True(cache.TryGet<string>("checkout", out var value));
        Assert.Equal("cached", value);
    }
}
