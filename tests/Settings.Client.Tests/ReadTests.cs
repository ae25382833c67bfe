/*
 * Tests reads against a StubServer started for each test, through both ISettingsClient and the
 * batch methods of the concrete SettingsClient. Single reads check hierarchy merging, versions and
 * failure messages. Batch reads check that two to ten projections each get their own feature's
 * values, matched by name even when the server answers in another order. A raw batch call checks
 * field trimming, and the last test watches the client's meter and activities across a cache miss
 * and a cache hit.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Settings.Client.Abstractions;
using Settings.Server.Grpc.Client.Contracts.Models;

namespace Settings.Client.Tests;

/// <summary>
/// IAsyncLifetime gives each test its own server and provider, so cache entries filled by one test
/// never answer another.
/// </summary>
public sealed class ReadTests : IAsyncLifetime
{
    private StubServer _server = null!;
    private ServiceProvider _provider = null!;

    public sealed class Checkout
    {
        public int MaxItems { get; set; }
        public string? Currency { get; set; }
    }

    public sealed class WrongShape
    {
        public int Currency { get; set; }
    }

    /// <summary>
    /// F1 to F10 differ only in their feature name. The batch assertions expect each one's N to
    /// equal its number, so a value landing in the wrong slot shows up.
    /// </summary>
    [FeatureSettings("f1")] public sealed class F1 { public int N { get; set; } }
    [FeatureSettings("f2")] public sealed class F2 { public int N { get; set; } }
    [FeatureSettings("f3")] public sealed class F3 { public int N { get; set; } }
    [FeatureSettings("f4")] public sealed class F4 { public int N { get; set; } }
    [FeatureSettings("f5")] public sealed class F5 { public int N { get; set; } }
    [FeatureSettings("f6")] public sealed class F6 { public int N { get; set; } }
    [FeatureSettings("f7")] public sealed class F7 { public int N { get; set; } }
    [FeatureSettings("f8")] public sealed class F8 { public int N { get; set; } }
    [FeatureSettings("f9")] public sealed class F9 { public int N { get; set; } }
    [FeatureSettings("f10")] public sealed class F10 { public int N { get; set; } }

    public async Task InitializeAsync()
    {
        _server = await StubServer.StartAsync();
        _provider = StubServer.CreateProvider(_server.Address);
    }

    public async Task DisposeAsync()
    {
        await _provider.DisposeAsync();
        await _server.DisposeAsync();
    }

    private ISettingsClient Client => _provider.GetRequiredService<ISettingsClient>();

    /// <summary>
    /// The batch methods exist only on the concrete SettingsClient, so it is resolved by its own
    /// type.
    /// </summary>
    private SettingsClient BatchClient => _provider.GetRequiredService<SettingsClient>();

    [Fact]
    public async Task GetFeatureSettingsAsync_MergesTheHierarchyOnlyWhenAsked_AndReadsAVersion()
    {
        // Merged, tenant/acme yields maxItems 20 with currency EUR. The unmerged reads below lack
        // that currency, so EUR can only come from the global level.
        var merged = await Client.GetFeatureSettingsAsync<Checkout>("checkout", "tenant", "acme");
        // With mergeHierarchy false, only the tenant entry answers, so Currency stays null whether
        // version 2 is named or the latest is taken.
        var alone = await Client.GetFeatureSettingsAsync<Checkout>("checkout", "tenant", "acme", version: 2, mergeHierarchy: false);
        var aloneLatest = await Client.GetFeatureSettingsAsync<Checkout>("checkout", "tenant", "acme", mergeHierarchy: false);
        // With no scope the read goes to global. Version 1 returns maxItems 5, and the result's
        // Version reports 1.
        var first = await Client.GetFeatureSettingsAsync<Checkout>("checkout", version: 1);

        Assert.Equal((20, "EUR"), (merged.Value!.Value.MaxItems, merged.Value.Value.Currency));
        Assert.Equal((20, null), (alone.Value!.Value.MaxItems, alone.Value.Value.Currency));
        Assert.Equal((20, null), (aloneLatest.Value!.Value.MaxItems, aloneLatest.Value.Value.Currency));
        Assert.Equal((5, 1), (first.Value!.Value.MaxItems, first.Version));
    }

    [Fact]
    public async Task GetFeatureSettingsAsync_FailsForAMissingFeature_AndForDataItCannotDeserialize()
    {
        var missing = await Client.GetFeatureSettingsAsync<Checkout>("no-such-feature");
        // WrongShape declares Currency as int, so a currency sent as a JSON string cannot
        // deserialize into it, and the read returns a failure instead of throwing.
        var wrongShape = await Client.GetFeatureSettingsAsync<WrongShape>("checkout");

        Assert.False(missing.IsSuccess);
        // An unknown feature comes back from the server as empty data, which the client reports
        // with this message instead of deserializing it.
        Assert.Equal("Empty settings response", missing.ErrorMessage);
        Assert.False(wrongShape.IsSuccess);
        Assert.StartsWith("Error: ", wrongShape.ErrorMessage);
    }

    [Fact]
    public async Task GetFeaturesSettingsAsync_MatchesTwoToFourFeaturesByName()
    {
        // Each overload returns a tuple whose items follow the order of the projections passed,
        // here F1, F2 and so on.
        var (a2, b2) = await BatchClient.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N });
        var (a3, b3, c3) = await BatchClient.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N });
        var (a4, b4, c4, d4) = await BatchClient.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N });

        Assert.Equal([1, 2, 1, 2, 3, 1, 2, 3, 4], new[] { a2.N, b2.N, a3.N, b3.N, c3.N, a4.N, b4.N, c4.N, d4.N });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GetFeaturesSettingsAsync_MatchesFiveToTenFeaturesByName_InTheOrderAskedOrAnother(bool reversed)
    {
        // reverseBatches has StubServer answer in another order. Passing both cases shows that the
        // client pairs results with projections by FeatureName, not by position.
        await using var server = await StubServer.StartAsync(reverseBatches: reversed);
        await using var provider = StubServer.CreateProvider(server.Address);
        var client = provider.GetRequiredService<SettingsClient>();
        var r5 = await client.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N }, (F5 x) => new { x.N });
        var r6 = await client.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N }, (F5 x) => new { x.N },
            (F6 x) => new { x.N });
        var r7 = await client.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N }, (F5 x) => new { x.N },
            (F6 x) => new { x.N }, (F7 x) => new { x.N });
        var r8 = await client.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N }, (F5 x) => new { x.N },
            (F6 x) => new { x.N }, (F7 x) => new { x.N }, (F8 x) => new { x.N });
        var r9 = await client.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N }, (F5 x) => new { x.N },
            (F6 x) => new { x.N }, (F7 x) => new { x.N }, (F8 x) => new { x.N }, (F9 x) => new { x.N });
        var r10 = await client.GetFeaturesSettingsAsync("global", "global",
            (F1 x) => new { x.N }, (F2 x) => new { x.N }, (F3 x) => new { x.N }, (F4 x) => new { x.N }, (F5 x) => new { x.N },
            (F6 x) => new { x.N }, (F7 x) => new { x.N }, (F8 x) => new { x.N }, (F9 x) => new { x.N }, (F10 x) => new { x.N });

        Assert.Equal([1, 2, 3, 4, 5], new[] { r5.Item1.N, r5.Item2.N, r5.Item3.N, r5.Item4.N, r5.Item5.N });
        Assert.Equal([1, 2, 3, 4, 5, 6], new[] { r6.Item1.N, r6.Item2.N, r6.Item3.N, r6.Item4.N, r6.Item5.N, r6.Item6.N });
        Assert.Equal([1, 2, 3, 4, 5, 6, 7],
            new[] { r7.Item1.N, r7.Item2.N, r7.Item3.N, r7.Item4.N, r7.Item5.N, r7.Item6.N, r7.Item7.N });
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8],
            new[] { r8.Item1.N, r8.Item2.N, r8.Item3.N, r8.Item4.N, r8.Item5.N, r8.Item6.N, r8.Item7.N, r8.Item8.N });
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8, 9],
            new[] { r9.Item1.N, r9.Item2.N, r9.Item3.N, r9.Item4.N, r9.Item5.N, r9.Item6.N, r9.Item7.N, r9.Item8.N, r9.Item9.N });
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8, 9, 10],
            new[] { r10.Item1.N, r10.Item2.N, r10.Item3.N, r10.Item4.N, r10.Item5.N, r10.Item6.N, r10.Item7.N, r10.Item8.N, r10.Item9.N, r10.Item10.N });
    }

    [Fact]
    public async Task CallBatchValuesAsync_ReturnsTheRequestedFieldsOfEachFeature()
    {
        // CallBatchValuesAsync sends the raw contract request without projections, so Environment,
        // Scope and Fields are set by hand.
        var response = await BatchClient.CallBatchValuesAsync(new GetBatchValuesRequest
        {
            Environment = "dev",
            Scope = new ScopeDto { Key = "tenant", Value = "acme" },
            Requests = [new() { FeatureName = "checkout", Fields = ["currency"] }, new() { FeatureName = "f1" }]
        });

        Assert.Equal(["checkout", "f1"], response.Results.Select(r => r.FeatureName));
        // Checkout asked only for currency, so every other property is dropped. EUR still arrives
        // for tenant/acme because batch items are read with the hierarchy merged.
        Assert.Equal("""{"currency":"EUR"}""", response.Results[0].Data);
        // f1 names no fields, so its whole object comes back, including other.
        Assert.Equal("""{"n":1,"other":0}""", response.Results[1].Data);
    }

    [Fact]
    public async Task GetFeatureSettingsAsync_CountsRequestsAndACacheMissThenAHit_OnTheMeterAndTheTrace()
    {
        var measured = new List<string>();
        using var listener = new MeterListener();
        // Only instruments of the Settings.Client meter are enabled, because a MeterListener sees
        // measurements from the whole process.
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == "Settings.Client")
                l.EnableMeasurementEvents(instrument);
        };
        // Keeping only measurements tagged with feature f7 shuts out reads made by other tests
        // running at the same time. The lock guards the list against callbacks arriving on other
        // threads.
        listener.SetMeasurementEventCallback<long>((instrument, _, tags, _) =>
        {
            if (tags.ToArray().Any(t => t.Key == "feature" && "f7".Equals(t.Value)))
                lock (measured) measured.Add(instrument.Name);
        });
        listener.Start();
        var cacheTags = new List<object?>();
        // Sampling with AllData makes the client's activities record their tags, and the
        // settings.cache tag of each f7 activity is collected when it stops.
        using var activities = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "BRINENOR.Settings.Client",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = activity =>
            {
                if ("f7".Equals(activity.GetTagItem("settings.feature")))
                    lock (cacheTags) cacheTags.Add(activity.GetTagItem("settings.cache"));
            }
        };
        ActivitySource.AddActivityListener(activities);

        // The first read misses the cache and goes to the server, and the second is answered from
        // the cache.
        await Client.GetFeatureSettingsAsync<F7>("f7");
        await Client.GetFeatureSettingsAsync<F7>("f7");

        // Each read counts one request and then either a miss or a hit, so four measurements
        // arrive in this order.
        lock (measured) Assert.Equal(
            ["settings.client.requests", "settings.client.cache.misses", "settings.client.requests", "settings.client.cache.hits"],
            measured);
        // Each activity's settings.cache tag records the same outcome per read: miss, then hit.
        lock (cacheTags) Assert.Equal(["miss", "hit"], cacheTags);
    }
}
