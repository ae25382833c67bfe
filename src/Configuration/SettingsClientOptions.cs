/*
 * Option classes with defaults; WithCaching passes DefaultExpiration to its cache as each entry's
 * absolute lifetime and MaxCacheSize as the cache's size limit.
 */
using System.Text.Json;

namespace Settings.Client.Configuration;

public class CachingOptions
{
    public TimeSpan DefaultExpiration { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// With the built-in cache this allows 1000 entries, since Set gives each entry size 1.
    /// </summary>
    public int MaxCacheSize { get; set; } = 1000;
}

public class SignalROptions
{
    public bool AutoReconnect { get; set; } = true;
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
}

public sealed class SettingsClientOptions
{
    public required string ServerAddress { get; set; }
    public required string Environment { get; set; }
    public bool EnableRealTimeUpdates { get; set; } = false;
    public bool EnableCaching { get; set; } = true;
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);
    public int MaxCacheSize { get; set; } = 1000;
    public JsonSerializerOptions? JsonSerializerOptions { get; set; }
}
