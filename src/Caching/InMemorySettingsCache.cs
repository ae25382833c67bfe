using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Settings.Client.Caching;

/// <summary>
/// In-memory implementation of settings cache.
/// </summary>
public sealed class InMemorySettingsCache : ISettingsCache, IDisposable
{
    private readonly IMemoryCache _cache;
    private readonly ILogger<InMemorySettingsCache> _logger;
    private readonly TimeSpan _defaultExpiration;

    /// <summary>
    /// Initializes a new instance of the <see cref="InMemorySettingsCache"/> class.
    /// </summary>
    /// <param name="cacheOptions">The memory cache options.</param>
    /// <param name="settingsOptions">The settings cache options.</param>
    /// <param name="logger">The logger instance.</param>
    public InMemorySettingsCache(
        IOptions<MemoryCacheOptions> cacheOptions,
        IOptions<MemorySettingsCacheOptions> settingsOptions,
        ILogger<InMemorySettingsCache> logger)
    {
        // Expiration is read once at construction, so later changes to the options do not affect
        // this instance.
        _defaultExpiration = settingsOptions.Value.DefaultExpiration;
        _logger = logger;
        // The cache owns its own MemoryCache instance instead of sharing the one registered with
        // the container, and disposes it in Dispose.
        _cache = new MemoryCache(cacheOptions.Value);
    }

    /// <inheritdoc />
    public bool TryGet<T>(string key, out T? value) where T : class
    {
        // A present entry of a different type counts as a miss, so reading a key with the wrong T
        // returns false rather than throwing.
        if (_cache.TryGetValue(key, out var cached) && cached is T cachedValue)
        {
            value = cachedValue;
            _logger.LogDebug("Cache hit for key: {Key}", key);
            return true;
        }

        value = null;
        _logger.LogDebug("Cache miss for key: {Key}", key);
        return false;
    }

    /// <inheritdoc />
    public void Set<T>(string key, T value, TimeSpan? expiration = null) where T : class
    {
        var expirationTime = expiration ?? _defaultExpiration;

        // SetSize(1) counts each entry as one unit. MemoryCache throws on an entry without a size
        // when MemoryCacheOptions.SizeLimit is set, and with a limit of 1000 it holds at most 1000
        // entries.
        var cacheOptions = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(expirationTime)
            .SetSize(1);

        // Setting an existing key replaces its value and restarts its expiration.
        _cache.Set(key, value, cacheOptions);
        _logger.LogDebug("Cached value for key: {Key}, expiration: {Expiration}", key, expirationTime);
    }

    /// <inheritdoc />
    public void Remove(string key)
    {
        _cache.Remove(key);
        _logger.LogDebug("Removed cache entry for key: {Key}", key);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cache?.Dispose();
    }
}

/// <summary>
/// Options for memory-based settings cache.
/// </summary>
public sealed class MemorySettingsCacheOptions
{
    /// <summary>
    /// Gets or sets the default cache expiration time.
    /// </summary>
    public TimeSpan DefaultExpiration { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Gets or sets the maximum number of entries in the cache.
    /// </summary>
    public int MaxSize { get; set; } = 1000;
}
