/*
 * Records request, cache, error and duration measurements through System.Diagnostics.Metrics
 * instruments on a meter named "Settings.Client". The constructor creates the meter and five
 * instruments once and the instance keeps them for its lifetime. Each Record method either adds
 * one to a counter or records a histogram value, tagged with the feature and, for some, one more
 * dimension.
 */
using System.Diagnostics.Metrics;

namespace Settings.Client.Telemetry;

/// <summary>
/// Metrics for settings client operations.
/// </summary>
public sealed class SettingsClientMetrics
{
    /// <summary>
    /// Counters only increase; each Record method adds exactly 1 per call.
    /// </summary>
    private readonly Counter<long> _requestCounter;
    private readonly Counter<long> _cacheHitCounter;
    private readonly Counter<long> _cacheMissCounter;
    private readonly Counter<long> _errorCounter;
    private readonly Histogram<double> _requestDuration;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsClientMetrics"/> class.
    /// </summary>
    public SettingsClientMetrics()
    {
        // Each instance creates its own meter with this name, so a listener subscribed by name
        // sees the instruments of every instance.
        var meter = new Meter("Settings.Client", "1.0.0");

        _requestCounter = meter.CreateCounter<long>(
            "settings.client.requests",
            description: "Total number of settings requests");

        _cacheHitCounter = meter.CreateCounter<long>(
            "settings.client.cache.hits",
            description: "Number of cache hits");

        _cacheMissCounter = meter.CreateCounter<long>(
            "settings.client.cache.misses",
            description: "Number of cache misses");

        _errorCounter = meter.CreateCounter<long>(
            "settings.client.errors",
            description: "Number of errors");

        // Values are in milliseconds, matching the TotalMilliseconds that callers pass.
        _requestDuration = meter.CreateHistogram<double>(
            "settings.client.request.duration",
            unit: "ms",
            description: "Request duration in milliseconds");
    }

    /// <summary>
    /// Records a settings request.
    /// </summary>
    public void RecordRequest(string feature, string hierarchyKey)
    {
        // The hierarchy tag multiplies the series per feature by the number of distinct hierarchy
        // keys.
        _requestCounter.Add(1,
            new KeyValuePair<string, object?>("feature", feature),
            new KeyValuePair<string, object?>("hierarchy", hierarchyKey));
    }

    /// <summary>
    /// Records a cache hit.
    /// </summary>
    public void RecordCacheHit(string feature)
    {
        _cacheHitCounter.Add(1,
            new KeyValuePair<string, object?>("feature", feature));
    }

    /// <summary>
    /// Records a cache miss.
    /// </summary>
    public void RecordCacheMiss(string feature)
    {
        _cacheMissCounter.Add(1,
            new KeyValuePair<string, object?>("feature", feature));
    }

    /// <summary>
    /// Records an error.
    /// </summary>
    public void RecordError(string feature, string errorType)
    {
        // errorType is a free string, either a fixed label or an exception type name depending on
        // the caller, and each distinct value becomes its own series.
        _errorCounter.Add(1,
            new KeyValuePair<string, object?>("feature", feature),
            new KeyValuePair<string, object?>("error_type", errorType));
    }

    /// <summary>
    /// Records request duration.
    /// </summary>
    public void RecordDuration(string feature, double durationMs, bool success)
    {
        // The boolean success tag keeps successful and failed durations in separate series.
        _requestDuration.Record(durationMs,
            new KeyValuePair<string, object?>("feature", feature),
            new KeyValuePair<string, object?>("success", success));
    }
}
