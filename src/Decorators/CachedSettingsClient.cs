using System.Text.Json;
using Microsoft.Extensions.Logging;
using Settings.Client.Abstractions;
using Settings.Client.Abstractions.Models;
using Settings.Client.Caching;
using Settings.Client.Logging;
using Settings.Client.Telemetry;

namespace Settings.Client.Decorators;

/// <summary>
/// Caching decorator for settings client.
/// </summary>
public sealed class CachedSettingsClient : ISettingsClient
{
    private readonly ISettingsClient _innerClient;
    private readonly ISettingsCache _cache;
    private readonly ILogger<CachedSettingsClient> _logger;
    private readonly SettingsClientMetrics? _metrics;

    /// <summary>
    /// Initializes a new instance of the <see cref="CachedSettingsClient"/> class.
    /// </summary>
    /// <param name="innerClient">The inner settings client.</param>
    /// <param name="cache">The settings cache.</param>
    /// <param name="logger">The logger instance.</param>
    /// <param name="metrics">The metrics that count hits and misses; null in a chain without telemetry.</param>
    public CachedSettingsClient(
        ISettingsClient innerClient,
        ISettingsCache cache,
        ILogger<CachedSettingsClient> logger,
        SettingsClientMetrics? metrics = null)
    {
        _innerClient = innerClient;
        _cache = cache;
        _logger = logger;
        _metrics = metrics;
    }

    /// <inheritdoc />
    public async Task<SettingValueResult<T>> GetFeatureSettingsAsync<T>(
        string feature,
        string? scopeKey = null,
        string? scopeValue = null,
        int? version = null,
        JsonSerializerOptions? jsonOptions = null,
        bool mergeHierarchy = true,
        CancellationToken cancellationToken = default)
        where T : class
    {
        var cacheKey = BuildCacheKey(feature, scopeKey, scopeValue, version, mergeHierarchy);

        // A hit returns without calling the inner client, so cached entries are served until they
        // expire, even when the server holds newer values.
        // Hits and misses are counted and tag the GetSettings activity that the telemetry
        // decorator started, which is the current one here.
        if (_cache.TryGet<SettingValue<T>>(cacheKey, out var cached))
        {
            _metrics?.RecordCacheHit(feature);
            SettingsClientActivitySource.RecordCacheHit(SettingsClientActivitySource.Current);
            return SettingValueResult<T>.Success(cached!);
        }
        _metrics?.RecordCacheMiss(feature);
        SettingsClientActivitySource.RecordCacheMiss(SettingsClientActivitySource.Current);

        var result = await _innerClient.GetFeatureSettingsAsync<T>(
            feature, scopeKey, scopeValue, version, jsonOptions, mergeHierarchy, cancellationToken);

        // Only successful, non-null results are stored, so failures and empty values are never
        // cached and the next call tries the server again.
        if (result is not null && result.IsSuccess && result.Value is not null)
        {
            // A failure to write the cache is logged and swallowed, so the caller still gets the
            // fresh result.
            try
            {
                _cache.Set(cacheKey, result.Value);
            }
            catch (Exception ex)
            {
                _logger.CachingFailed(ex, feature);
            }
        }

        return result;
    }

    /// <summary>
    /// Scope is appended only when both key and value are non-empty, the version only when
    /// given, and "_unmerged" when the hierarchy is not merged. For example,
    /// ("billing", "tenant", "acme", 3, true) gives "billing_tenant_acme_v3", and
    /// ("billing", null, "acme", null, false) gives "billing_unmerged".
    /// </summary>
    private static string BuildCacheKey(
        string feature,
        string? hierarchyKey,
        string? hierarchyValue,
        int? version,
        bool mergeHierarchy)
    {
        var key = feature;
        if (!string.IsNullOrEmpty(hierarchyKey) && !string.IsNullOrEmpty(hierarchyValue))
        {
            key += $"_{hierarchyKey}_{hierarchyValue}";
        }
        if (version.HasValue)
        {
            key += $"_v{version.Value}";
        }
        if (!mergeHierarchy)
        {
            key += "_unmerged";
        }
        return key;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        (_innerClient as IDisposable)?.Dispose();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Async disposal is preferred. The synchronous Dispose is used only when the inner client
        // lacks IAsyncDisposable.
        if (_innerClient is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
        else
        {
            (_innerClient as IDisposable)?.Dispose();
        }
    }
}
