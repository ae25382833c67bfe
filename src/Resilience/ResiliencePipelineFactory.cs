/*
 * Builds Polly resilience pipelines for gRPC settings calls, either from fixed values or from a
 * ResilienceOptions instance. Strategies are added in the order timeout, retry, circuit breaker;
 * in Polly the first added is outermost, so the timeout bounds the whole call including every
 * retry and delay, and the circuit breaker sees each single attempt. Retries apply only to
 * RpcException with DeadlineExceeded, ResourceExhausted or Unavailable, while the breaker counts
 * any RpcException as a failure. Breaker state changes are logged through ResilienceLogMessages
 * with the supplied logger.
 */
using Grpc.Core;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using Polly.Timeout;
using Settings.Client.Logging;

namespace Settings.Client.Resilience;

/// <summary>
/// Factory for creating resilience pipelines using modern Polly API.
/// </summary>
public static class ResiliencePipelineFactory
{
    /// <summary>
    /// Creates a default resilience pipeline.
    /// Includes: Timeout → Retry → Circuit Breaker
    /// </summary>
    public static ResiliencePipeline CreateDefaultPipeline(Microsoft.Extensions.Logging.ILogger logger)
    {
        // These fixed values equal the ResilienceOptions defaults. MaxRetryAttempts counts
        // retries, so up to four calls run; exponential backoff from 500 ms gives waits of 500,
        // 1000 and 2000 ms before jitter randomizes them, and all of it must fit inside the
        // 10-second timeout.
        var pipelineBuilder = new ResiliencePipelineBuilder()
            .AddTimeout(TimeSpan.FromSeconds(10))
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromMilliseconds(500),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                ShouldHandle = new PredicateBuilder().Handle<RpcException>(ex =>
                    ex.StatusCode is StatusCode.DeadlineExceeded
                        or StatusCode.ResourceExhausted
                        or StatusCode.Unavailable)
            });

        // The circuit opens when at least half of the calls fail within a 30-second window that
        // saw at least 10 calls; it then rejects calls with BrokenCircuitException for 30 seconds
        // before letting a half-open trial through.
        return pipelineBuilder
            .AddCircuitBreaker(new CircuitBreakerStrategyOptions
            {
                FailureRatio = 0.5,
                SamplingDuration = TimeSpan.FromSeconds(30),
                MinimumThroughput = 10,
                BreakDuration = TimeSpan.FromSeconds(30),
                ShouldHandle = new PredicateBuilder().Handle<RpcException>(),
                OnOpened = _ =>
                {
                    ResilienceLogMessages.CircuitBreakerOpened(logger);
                    return ValueTask.CompletedTask;
                },
                OnClosed = _ =>
                {
                    ResilienceLogMessages.CircuitBreakerClosed(logger);
                    return ValueTask.CompletedTask;
                },
                OnHalfOpened = _ =>
                {
                    ResilienceLogMessages.CircuitBreakerHalfOpened(logger);
                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    /// <summary>
    /// Creates a custom resilience pipeline based on options.
    /// </summary>
    public static ResiliencePipeline CreateCustomPipeline(
        ResilienceOptions options,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Each strategy is optional; with all three disabled, Build returns a pipeline that simply
        // runs the callback.
        var pipelineBuilder = new ResiliencePipelineBuilder();

        // Timeout strategy
        if (options.TimeoutEnabled)
        {
            // Added first so that, when present, it stays outermost and limits the total time
            // across all retries.
            pipelineBuilder.AddTimeout(options.Timeout);
        }

        // Retry strategy
        if (options.RetryEnabled)
        {
            // With constant backoff every retry waits RetryDelay; MaxRetryAttempts of 3 means up
            // to four calls in total.
            pipelineBuilder.AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = options.MaxRetryAttempts,
                Delay = options.RetryDelay,
                BackoffType = options.UseExponentialBackoff ? DelayBackoffType.Exponential : DelayBackoffType.Constant,
                UseJitter = options.UseJitter,
                ShouldHandle = new PredicateBuilder().Handle<RpcException>(ex =>
                    ex.StatusCode is StatusCode.DeadlineExceeded
                        or StatusCode.ResourceExhausted
                        or StatusCode.Unavailable)
            });
        }

        // Circuit breaker strategy
        if (options.CircuitBreakerEnabled)
        {
            // Unlike the default pipeline, no half-open callback is set here, so only open and
            // close transitions are logged.
            pipelineBuilder.AddCircuitBreaker(new CircuitBreakerStrategyOptions
            {
                FailureRatio = options.CircuitBreakerFailureRatio,
                SamplingDuration = options.CircuitBreakerSamplingDuration,
                MinimumThroughput = options.CircuitBreakerMinimumThroughput,
                BreakDuration = options.CircuitBreakerBreakDuration,
                ShouldHandle = new PredicateBuilder().Handle<RpcException>(),
                OnOpened = _ =>
                {
                    ResilienceLogMessages.CircuitBreakerOpened(logger);
                    return ValueTask.CompletedTask;
                },
                OnClosed = _ =>
                {
                    ResilienceLogMessages.CircuitBreakerClosed(logger);
                    return ValueTask.CompletedTask;
                }
            });
        }

        return pipelineBuilder.Build();
    }
}
