/*
 * Wraps another settings client to count, time and trace each request, then passes the result or
 * exception through unchanged. The request is counted before the inner call, duration is recorded
 * on both success and failure, and the activity is disposed when the method returns or throws.
 */
using Settings.Client.Abstractions;
using Settings.Client.Abstractions.Models;
using System.Diagnostics;
using System.Text.Json;

namespace Settings.Client.Telemetry;

/// <summary>
/// Settings client decorator that adds telemetry capabilities.
/// Collects metrics, traces, and performance data for observability.
/// </summary>
public sealed class TelemetrySettingsClient : ISettingsClient
{
    private readonly ISettingsClient _innerClient;
    private readonly SettingsClientMetrics _metrics;

    public TelemetrySettingsClient(
        ISettingsClient innerClient,
        SettingsClientMetrics metrics)
    {
        _innerClient = innerClient;
        _metrics = metrics;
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
        // Only the scope key, defaulting to "global", forms the hierarchy tag; the scope value is
        // left out of metrics.
        var hierarchyKey = scopeKey ?? "global";

        // May be null when nothing listens to the activity source; the Record helpers accept null.
        using var activity = SettingsClientActivitySource.StartGetSettingsActivity(
            feature, scopeKey, scopeValue, version);

        _metrics.RecordRequest(feature, hierarchyKey);

        var startTimestamp = Stopwatch.GetTimestamp();

        try
        {
            var result = await _innerClient.GetFeatureSettingsAsync<T>(
                feature, scopeKey, scopeValue, version, jsonOptions, mergeHierarchy, cancellationToken);

            var duration = Stopwatch.GetElapsedTime(startTimestamp);
            _metrics.RecordDuration(feature, duration.TotalMilliseconds, result.IsSuccess);

            // A successful result without a version is counted as an error labeled "failure" and
            // leaves the activity status unset.
            if (result is { IsSuccess: true, Version: not null })
                SettingsClientActivitySource.RecordSuccess(activity, result.Version.Value);
            else
                _metrics.RecordError(feature, "failure");

            return result;
        }
        catch (Exception ex)
        {
            var duration = Stopwatch.GetElapsedTime(startTimestamp);
            _metrics.RecordDuration(feature, duration.TotalMilliseconds, false);
            // The exception's short type name, such as RpcException, becomes the error_type tag,
            // and the bare throw below keeps the original stack trace.
            _metrics.RecordError(feature, ex.GetType().Name);
            SettingsClientActivitySource.RecordError(activity, ex);
            throw;
        }
    }
}
