/*
 * Declares a source-generated warning, event 2004, logged with the exception and feature name when
 * caching a value fails.
 */
using Microsoft.Extensions.Logging;

namespace Settings.Client.Logging;

internal static partial class CachedClientLogMessages
{
    [LoggerMessage(
        EventId = 2004,
        Level = LogLevel.Warning,
        Message = "Failed to cache value for feature '{Feature}'")]
    public static partial void CachingFailed(
        this ILogger logger,
        Exception ex,
        string feature);
}
