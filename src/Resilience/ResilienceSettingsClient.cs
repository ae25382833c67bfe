using Grpc.Core;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Timeout;
using Settings.Client.Abstractions;
using Settings.Client.Abstractions.Models;
using Settings.Client.Caching;
using Settings.Client.Logging;
using System.Text.Json;

namespace Settings.Client.Resilience;

/// <summary>
/// Settings client that adds resilience and fallback capabilities.
/// Uses modern Polly API with pipeline:
/// 1. Timeout - Prevents hanging requests
/// 2. Retry - Handles transient failures
/// 3. Circuit Breaker - Stops hammering failing service
/// 4. Fallback - Returns cached data when server is unavailable
/// </summary>
public sealed class ResilienceSettingsClient : ISettingsClient
{
    private readonly ISettingsClient _innerClient;
    private readonly ISettingsCache? _cache;
    private readonly ResiliencePipeline _pipeline;
    private readonly TimeSpan _cacheDuration;
    private readonly ILogger<ResilienceSettingsClient> _logger;

    public ResilienceSettingsClient(
        ISettingsClient innerClient,
        ISettingsCache? cache,
        ResiliencePipeline pipeline,
        ResilienceOptions options,
        ILogger<ResilienceSettingsClient> logger)
    {
        _innerClient = innerClient;
        // The cache serves only the fallback, so with the fallback off it is neither written nor read.
        _cache = options.FallbackToCacheEnabled ? cache : null;
        _cacheDuration = options.CacheDuration;
        _pipeline = pipeline;
        _logger = logger;
    }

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
        // The key is computed once so the write on success and the fallback read use the same key.
        var cacheKey = BuildCacheKey(feature, scopeKey, scopeValue, version, mergeHierarchy);

        try
        {
            // Execute with resilience pipeline
            return await _pipeline.ExecuteAsync(
                async ct =>
                {
                    var result = await _innerClient.GetFeatureSettingsAsync<T>(
                        feature,
                        scopeKey,
                        scopeValue,
                        version,
                        jsonOptions,
                        mergeHierarchy,
                        ct);

                    // Cache successful result for fallback
                    if (result.IsSuccess && _cache != null && result.Value != null)
                    {
                        _cache.Set(cacheKey, result.Value, _cacheDuration);
                    }

                    return result;
                },
                cancellationToken);
        }
        catch (BrokenCircuitException ex)
        {
            ResilienceLogMessages.CircuitBreakerOpen(_logger, ex, feature);
            return await GetFromCacheOrFail<T>(cacheKey, feature);
        }
        catch (TimeoutRejectedException ex)
        {
            ResilienceLogMessages.RequestTimeout(_logger, ex, feature);
            return await GetFromCacheOrFail<T>(cacheKey, feature);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable)
        {
            ResilienceLogMessages.ServerUnavailable(_logger, ex, feature);
            return await GetFromCacheOrFail<T>(cacheKey, feature);
        }
        // The caller's own cancellation propagates; it is not an error to serve from the cache.
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            ResilienceLogMessages.ErrorWithFallback(_logger, ex, feature);
            return await GetFromCacheOrFail<T>(cacheKey, feature);
        }
    }

    private Task<SettingValueResult<T>> GetFromCacheOrFail<T>(
        string cacheKey,
        string feature)
        where T : class
    {
        // A cached entry is only used when it holds a non-null SettingValue of the requested type.
        if (_cache != null && _cache.TryGet<SettingValue<T>>(cacheKey, out var cached) && cached != null)
        {
            return Task.FromResult(SettingValueResult<T>.Success(cached));
        }

        return Task.FromResult(SettingValueResult<T>.Failure(
            $"Server unavailable and no cached value for feature '{feature}'"));
    }

    private static string BuildCacheKey(string feature, string? scopeKey, string? scopeValue, int? version, bool mergeHierarchy)
    {
        // Example: feature "checkout" with no scope or version gives
        // "checkout:global:global:latest", and ":unmerged" follows when the hierarchy is not merged.
        return $"{feature}:{scopeKey ?? "global"}:{scopeValue ?? "global"}:{version?.ToString() ?? "latest"}"
            + (mergeHierarchy ? "" : ":unmerged");
    }
}
