using Microsoft.Extensions.Logging;

namespace Settings.Client.Logging;

/// <summary>
/// High-performance logging for settings client operations using source generators.
/// </summary>
internal static partial class SettingsClientLogMessages
{
    /// <summary>
    /// Logs when empty settings response is received.
    /// </summary>
    [LoggerMessage(
        EventId = 1002,
        Level = LogLevel.Warning,
        Message = "Empty settings response for feature '{Feature}'")]
    public static partial void EmptySettingsResponse(
        this ILogger logger,
        string feature);

    /// <summary>
    /// Logs when retrieving settings fails.
    /// </summary>
    [LoggerMessage(
        EventId = 1003,
        Level = LogLevel.Error,
        Message = "Error retrieving settings for feature '{Feature}'")]
    public static partial void ErrorRetrievingSettings(
        this ILogger logger,
        Exception ex,
        string feature);
}
