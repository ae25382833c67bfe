using Microsoft.Extensions.Logging;

namespace Settings.Client.Logging;

/// <summary>
/// High-performance logging for resilience handlers using source generators.
/// </summary>
internal static partial class ResilienceLogMessages
{
    /// <summary>
    /// Logs when circuit breaker is open.
    /// </summary>
    [LoggerMessage(
        EventId = 3001,
        Level = LogLevel.Warning,
        Message = "Circuit breaker open for '{Feature}', using cache")]
    public static partial void CircuitBreakerOpen(
        this ILogger logger,
        Exception ex,
        string feature);

    /// <summary>
    /// Logs when request times out.
    /// </summary>
    [LoggerMessage(
        EventId = 3002,
        Level = LogLevel.Warning,
        Message = "Request timeout for '{Feature}', using cache")]
    public static partial void RequestTimeout(
        this ILogger logger,
        Exception ex,
        string feature);

    /// <summary>
    /// Logs when server is unavailable.
    /// </summary>
    [LoggerMessage(
        EventId = 3003,
        Level = LogLevel.Warning,
        Message = "Server unavailable for '{Feature}', using cache")]
    public static partial void ServerUnavailable(
        this ILogger logger,
        Exception ex,
        string feature);

    /// <summary>
    /// Logs a general error with fallback to cache.
    /// </summary>
    [LoggerMessage(
        EventId = 3004,
        Level = LogLevel.Error,
        Message = "Failed to get settings for '{Feature}', using cache")]
    public static partial void ErrorWithFallback(
        this ILogger logger,
        Exception ex,
        string feature);

    #region Additional log messages for other resilience handlers

    /// <summary>
    /// Logs when circuit breaker opens.
    /// </summary>
    [LoggerMessage(
        EventId = 3012,
        Level = LogLevel.Error,
        Message = "Circuit breaker opened")]
    public static partial void CircuitBreakerOpened(this ILogger logger);

    /// <summary>
    /// Logs when circuit breaker closes.
    /// </summary>
    [LoggerMessage(
        EventId = 3013,
        Level = LogLevel.Information,
        Message = "Circuit breaker closed")]
    public static partial void CircuitBreakerClosed(this ILogger logger);

    /// <summary>
    /// Logs when circuit breaker half-opens.
    /// </summary>
    [LoggerMessage(
        EventId = 3014,
        Level = LogLevel.Information,
        Message = "Circuit breaker half-opened")]
    public static partial void CircuitBreakerHalfOpened(this ILogger logger);

    #endregion
}
