using System.Diagnostics;

namespace Settings.Client.Telemetry;

/// <summary>
/// ActivitySource for settings client distributed tracing.
/// </summary>
internal static class SettingsClientActivitySource
{
    /// <summary>
    /// Consumers must subscribe to exactly this source name to receive these activities, so
    /// renaming it silently drops traces.
    /// </summary>
    private const string SourceName = "BRINENOR.Settings.Client";
    private static readonly ActivitySource Source = new(SourceName, "1.0.0");

    /// <summary>
    /// The current activity when this source started it, so that a caller's own activity is never
    /// tagged.
    /// </summary>
    public static Activity? Current => Activity.Current?.Source == Source ? Activity.Current : null;

    /// <summary>
    /// Starts an activity for a settings request.
    /// </summary>
    public static Activity? StartGetSettingsActivity(string feature, string? scopeKey, string? scopeValue, int? version)
    {
        // StartActivity returns null when no listener samples this source, hence the
        // null-conditional calls below.
        var activity = Source.StartActivity("GetSettings", ActivityKind.Client);

        activity?.SetTag("settings.feature", feature);
        // Null scope and version are tagged as "global" and "latest", matching the cache key
        // format in ResilienceSettingsClient.
        activity?.SetTag("settings.scope.key", scopeKey ?? "global");
        activity?.SetTag("settings.scope.value", scopeValue ?? "global");
        activity?.SetTag("settings.version", version?.ToString() ?? "latest");

        return activity;
    }

    /// <summary>
    /// Records a cache hit.
    /// </summary>
    public static void RecordCacheHit(Activity? activity)
    {
        activity?.SetTag("settings.cache", "hit");
    }

    /// <summary>
    /// Records a cache miss.
    /// </summary>
    public static void RecordCacheMiss(Activity? activity)
    {
        activity?.SetTag("settings.cache", "miss");
    }

    /// <summary>
    /// Records successful completion.
    /// </summary>
    public static void RecordSuccess(Activity? activity, int schemaVersion)
    {
        activity?.SetTag("settings.schema_version", schemaVersion);
        activity?.SetStatus(ActivityStatusCode.Ok);
    }

    /// <summary>
    /// Records an error.
    /// </summary>
    public static void RecordError(Activity? activity, Exception ex)
    {
        activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
        activity?.SetTag("exception.type", ex.GetType().FullName);
        activity?.SetTag("exception.message", ex.Message);
        // Stack trace is null for an exception that was never thrown; the tag is then set with a
        // null value.
        activity?.SetTag("exception.stacktrace", ex.StackTrace);
    }
}
