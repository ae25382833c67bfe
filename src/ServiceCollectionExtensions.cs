using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Settings.Client;
using Settings.Client.Abstractions;
using Settings.Client.Caching;
using Settings.Client.Configuration;
using Settings.Client.Decorators;
using Settings.Client.Resilience;
using Settings.Client.Telemetry;

namespace Settings.Client;

/// <summary>
/// DI extensions to register SettingsClient.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the core SettingsClient and exposes ISettingsClient to consumers.
    /// Returns a builder for optional cross-cutting configuration.
    /// </summary>
    public static SettingsClientBuilder AddSettingsClient(this IServiceCollection services, Action<SettingsClientOptions> configure)
    {
        // The callback is stored, not run here; it runs when the options are first resolved.
        // Calling this method again adds another callback, and later ones overwrite earlier
        // values.
        services.Configure(configure);

        // Register concrete SettingsClient (singleton for full composition chain safety)
        services.AddSingleton<SettingsClient>();

        // Make the raw client back the public ISettingsClient so other decorations can wrap it
        services.AddSingleton<ISettingsClient>(sp => sp.GetRequiredService<SettingsClient>());

        // Return builder for fluent configuration
        var builder = new SettingsClientBuilder(services);
        // The order of these calls sets the nesting. Each Decorate wraps whatever ISettingsClient
        // is registered at that moment, so a call runs telemetry, then resilience, then cache,
        // then the raw SettingsClient. Swapping them would, for example, put retries outside
        // metrics or caching outside retries.
        builder.WithDefaultCaching()
               .WithDefaultResilience()
               .WithDefaultTelemetry();

        return builder;
    }

    /// <summary>
    /// Registers the core SettingsClient and exposes ISettingsClient to consumers.
    /// Convenience overload taking direct options parameters.
    /// </summary>
    public static SettingsClientBuilder AddSettingsClient(this IServiceCollection services, string serverAddress, string environment)
    {
        return services.AddSettingsClient(options =>
        {
            // Values are copied as given; null or empty strings are not rejected here.
            options.ServerAddress = serverAddress;
            options.Environment = environment;
        });
    }

    private static SettingsClientBuilder WithDefaultCaching(this SettingsClientBuilder builder)
    {
        // The flag stops a second decoration layer on this builder only; a new builder starts with
        // every flag cleared.
        if (builder.CachingConfigured)
        {
            return builder;
        }

        builder.Services.AddMemoryCache();
        // The cache, and whether to cache at all, come from SettingsClientOptions, which are
        // known only once resolved; with EnableCaching off the chain keeps the client unwrapped.
        builder.Services.AddSingleton<ISettingsCache>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<SettingsClientOptions>>().Value;
            return SettingsClientBuilderExtensions.CreateCache(sp, options.CacheDuration, options.MaxCacheSize);
        });
        // Decorate needs an ISettingsClient registration to already exist, so this must run after
        // the forwarding registration above.
        builder.Services.Decorate<ISettingsClient>((inner, sp) => CachingEnabled(sp)
            ? ActivatorUtilities.CreateInstance<CachedSettingsClient>(sp, inner)
            : inner);
        builder.CachingConfigured = true;
        return builder;
    }

    private static bool CachingEnabled(IServiceProvider sp) =>
        sp.GetRequiredService<IOptions<SettingsClientOptions>>().Value.EnableCaching;

    /// <summary>
    /// Applies the default resilience pipeline.
    /// Wraps the existing client with ResilienceSettingsClient.
    /// </summary>
    private static SettingsClientBuilder WithDefaultResilience(this SettingsClientBuilder builder)
    {
        if (builder.ResilienceConfigured)
        {
            return builder;
        }

        // Register resilience dependencies
        var resilienceOptions = new ResilienceOptions();
        // One fixed instance with default values is registered; nothing in this method changes it.
        builder.Services.AddSingleton(resilienceOptions);
        // The pipeline is built lazily on first resolution and then shared as a singleton.
        builder.Services.AddSingleton<ResiliencePipeline>(sp =>
            ResiliencePipelineFactory.CreateDefaultPipeline(
                sp.GetRequiredService<ILogger<ResilienceSettingsClient>>()
            )
        );

        // Decorate the existing ISettingsClient with resilience wrapper
        builder.Services.Decorate<ISettingsClient>((inner, sp) =>
            new ResilienceSettingsClient(
                inner,
                // With caching off, no read, not even a fallback, is answered from the cache.
                CachingEnabled(sp) ? sp.GetService<ISettingsCache>() : null,
                sp.GetRequiredService<ResiliencePipeline>(),
                resilienceOptions,
                sp.GetRequiredService<ILogger<ResilienceSettingsClient>>()
            )
        );

        builder.ResilienceConfigured = true;
        return builder;
    }

    /// <summary>
    /// Applies telemetry.
    /// Wraps the existing client with TelemetrySettingsClient and registers metrics.
    /// </summary>
    private static SettingsClientBuilder WithDefaultTelemetry(this SettingsClientBuilder builder)
    {
        if (builder.TelemetryConfigured)
        {
            return builder;
        }

        // Register metrics singleton
        builder.Services.AddSingleton<SettingsClientMetrics>();

        // Decorate outermost: telemetry wraps everything (cache, resilience, grpc)
        builder.Services.Decorate<ISettingsClient>((inner, sp) =>
            new TelemetrySettingsClient(inner, sp.GetRequiredService<SettingsClientMetrics>())
        );

        builder.TelemetryConfigured = true;
        return builder;
    }
}
