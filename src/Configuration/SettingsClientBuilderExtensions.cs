using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Polly;
using Settings.Client.Abstractions;
using Settings.Client.Caching;
using Settings.Client.Decorators;
using Settings.Client.Resilience;
using Settings.Client.Telemetry;

namespace Settings.Client.Configuration;

/// <summary>
/// Fluent factory for configuring settings client with links to services.
/// </summary>
public sealed class SettingsClientBuilder
{
    /// <summary>
    /// Gets the service collection being configured.
    /// </summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsClientBuilder"/> class.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    public SettingsClientBuilder(IServiceCollection services)
    {
        Services = services;
    }

    /// <summary>
    /// Internal state tracking for links configuration.
    /// </summary>
    internal bool CachingConfigured { get; set; }
    /// <summary>
    /// These flags make each With* call register its services at most once. The Without* methods
    /// set the same flag so that a later With* call does nothing.
    /// </summary>
    internal bool ResilienceConfigured { get; set; }
    internal bool SignalRConfigured { get; set; }
    internal bool TelemetryConfigured { get; set; }
}

/// <summary>
/// Extension methods for <see cref="SettingsClientBuilder"/> providing fluent configuration.
/// </summary>
public static class SettingsClientBuilderExtensions
{
    /// <summary>
    /// Configures caching for the settings client.
    /// </summary>
    /// <param name="builder">The settings client builder.</param>
    /// <param name="configure">Optional configuration action.</param>
    /// <returns>The builder for chaining.</returns>
    public static SettingsClientBuilder WithCaching(
        this SettingsClientBuilder builder,
        Action<CachingOptions>? configure = null)
    {
        var options = new CachingOptions();
        configure?.Invoke(options);

        // On a repeated call, the configure action still runs, but its options are discarded and
        // the first registration stays in effect.
        if (!builder.CachingConfigured)
        {
            builder.Services.AddMemoryCache();
            // The cache takes its entry lifetime and its entry limit from the configured options;
            // Set counts each entry as one unit of MaxCacheSize.
            builder.Services.AddSingleton<ISettingsCache>(sp => CreateCache(sp, options.DefaultExpiration, options.MaxCacheSize));
            builder.Services.AddSingleton(options);

            // Scrutor's Decorate wraps whatever ISettingsClient is registered at this point. The
            // decorator added last becomes the outermost, so the order of the With* calls sets the
            // call chain.
            builder.Services.Decorate<ISettingsClient, CachedSettingsClient>();

            builder.CachingConfigured = true;
        }

        return builder;
    }

    /// <summary>
    /// An in-memory cache with its own MemoryCache, so that a shared IMemoryCache gets no size limit.
    /// </summary>
    internal static ISettingsCache CreateCache(IServiceProvider sp, TimeSpan defaultExpiration, int maxCacheSize) =>
        new InMemorySettingsCache(
            Options.Create(new MemoryCacheOptions { SizeLimit = maxCacheSize }),
            Options.Create(new MemorySettingsCacheOptions { DefaultExpiration = defaultExpiration }),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<InMemorySettingsCache>>());

    /// <summary>
    /// Configures caching with a custom cache implementation.
    /// </summary>
    /// <typeparam name="TCache">The cache implementation type.</typeparam>
    /// <param name="builder">The settings client builder.</param>
    /// <param name="configure">Optional configuration action.</param>
    /// <returns>The builder for chaining.</returns>
    public static SettingsClientBuilder WithCustomCache<TCache>(
        this SettingsClientBuilder builder,
        Action<CachingOptions>? configure = null)
        where TCache : class, ISettingsCache
    {
        var options = new CachingOptions();
        configure?.Invoke(options);

        // CachingConfigured is shared with WithCaching, so whichever of the two runs first wins.
        if (!builder.CachingConfigured)
        {
            builder.Services.AddSingleton<ISettingsCache, TCache>();
            builder.Services.AddSingleton(options);

            builder.Services.Decorate<ISettingsClient, CachedSettingsClient>();

            builder.CachingConfigured = true;
        }

        return builder;
    }

    /// <summary>
    /// Disables caching completely.
    /// </summary>
    /// <param name="builder">The settings client builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static SettingsClientBuilder WithoutCaching(
        this SettingsClientBuilder builder)
    {
        // This only marks caching as done, so that later WithCaching or WithCustomCache calls add
        // no decorator.
        builder.CachingConfigured = true;
        return builder;
    }

    /// <summary>
    /// Configures resilience with advanced Polly options.
    /// </summary>
    /// <param name="builder">The settings client builder.</param>
    /// <param name="configure">Optional configuration action.</param>
    /// <returns>The builder for chaining.</returns>
    public static SettingsClientBuilder WithResilience(
        this SettingsClientBuilder builder,
        Action<ResilienceOptions>? configure = null)
    {
        var options = new ResilienceOptions();
        configure?.Invoke(options);

        if (!builder.ResilienceConfigured)
        {
            builder.Services.AddSingleton(options);

            // The pipeline is built lazily from the options captured here. Changes to those
            // options after the first resolve have no effect.
            builder.Services.AddSingleton<ResiliencePipeline>(sp =>
            {
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ResilienceSettingsClient>>();
                return ResiliencePipelineFactory.CreateCustomPipeline(options, logger);
            });

            builder.Services.Decorate<ISettingsClient>((inner, sp) =>
            {
                // GetService is used rather than GetRequiredService, so the cache is null when no
                // caching was registered before resolution.
                var cache = sp.GetService<ISettingsCache>();
                var pipeline = sp.GetRequiredService<ResiliencePipeline>();
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ResilienceSettingsClient>>();
                return new ResilienceSettingsClient(inner, cache, pipeline, options, logger);
            });

            builder.ResilienceConfigured = true;
        }

        return builder;
    }

    /// <summary>
    /// Disables resilience handling.
    /// </summary>
    /// <param name="builder">The settings client builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static SettingsClientBuilder WithoutResilience(
        this SettingsClientBuilder builder)
    {
        builder.ResilienceConfigured = true;
        return builder;
    }

    /// <summary>
    /// Configures telemetry and metrics collection.
    /// </summary>
    /// <param name="builder">The settings client builder.</param>
    /// <returns>The builder for chaining.</returns>
    public static SettingsClientBuilder WithTelemetry(
        this SettingsClientBuilder builder)
    {
        if (!builder.TelemetryConfigured)
        {
            builder.Services.AddSingleton<SettingsClientMetrics>();

            // If this runs after the other decorators, the telemetry client sits outermost and
            // measures calls that include cache hits and resilience handling.
            builder.Services.Decorate<ISettingsClient>((inner, sp) =>
            {
                var metrics = sp.GetRequiredService<SettingsClientMetrics>();
                return new TelemetrySettingsClient(inner, metrics);
            });

            builder.TelemetryConfigured = true;
        }

        return builder;
    }
}
