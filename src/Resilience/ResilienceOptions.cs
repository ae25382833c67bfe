namespace Settings.Client.Resilience;

/// <summary>
/// Configuration options for settings client resilience features.
/// </summary>
public class ResilienceOptions
{
    /// <summary>
    /// Whether to enable timeout protection.
    /// </summary>
    public bool TimeoutEnabled { get; set; } = true;

    /// <summary>
    /// Timeout duration for requests (default: 10 seconds).
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Whether to enable retry policy.
    /// </summary>
    public bool RetryEnabled { get; set; } = true;

    /// <summary>
    /// Maximum number of retry attempts (default: 3).
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Delay between retries (default: 500ms).
    /// </summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Whether to use exponential backoff for retries.
    /// </summary>
    public bool UseExponentialBackoff { get; set; } = true;

    /// <summary>
    /// Whether to add jitter (randomization) to retry delays.
    /// </summary>
    public bool UseJitter { get; set; } = true;

    /// <summary>
    /// Whether to enable circuit breaker.
    /// </summary>
    public bool CircuitBreakerEnabled { get; set; } = true;

    /// <summary>
    /// Circuit breaker failure ratio threshold (default: 0.5 = 50%).
    /// </summary>
    public double CircuitBreakerFailureRatio { get; set; } = 0.5;

    /// <summary>
    /// Circuit breaker sampling duration (default: 30 seconds).
    /// </summary>
    public TimeSpan CircuitBreakerSamplingDuration { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Minimum throughput before circuit breaker evaluates failure ratio (default: 10 calls).
    /// </summary>
    public int CircuitBreakerMinimumThroughput { get; set; } = 10;

    /// <summary>
    /// Circuit breaker break duration (default: 30 seconds).
    /// </summary>
    public TimeSpan CircuitBreakerBreakDuration { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether to use cached settings when server is unavailable.
    /// </summary>
    public bool FallbackToCacheEnabled { get; set; } = true;

    /// <summary>
    /// How long to cache settings for fallback (default: 5 minutes).
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);
}
