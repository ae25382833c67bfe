/*
 * Exercises the client's resilience layer against StubServer, or against a port where nothing
 * answers. The tests cover the failure result when no server is reachable and the fallback to the
 * last fetched value once the cache entry has expired. They also cover cancellation by the
 * caller's token and by the pipeline timeout, and which gRPC status codes the custom pipeline
 * retries.
 */
using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Settings.Client.Abstractions;
using Settings.Client.Configuration;
using Settings.Client.Resilience;

namespace Settings.Client.Tests;

public sealed class ResilienceTests
{
    [Fact]
    public async Task DefaultChain_WithNoServerListening_GivesTheNoCachedValueFailureAfterItsRetries()
    {
        // Binding to port 0 lets the OS pick a free port. Stopping the listener then leaves
        // nothing listening on it, so every connection attempt fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await using var provider = StubServer.CreateProvider($"http://127.0.0.1:{port}");

        var result = await provider.GetRequiredService<ISettingsClient>()
            .GetFeatureSettingsAsync<ReadTests.Checkout>("checkout");

        Assert.False(result.IsSuccess);
        Assert.Equal("Server unavailable and no cached value for feature 'checkout'", result.ErrorMessage);
    }

    /// <summary>
    /// With fallback on and a 60 s fallback cache, the first value is returned. With fallback off,
    /// the read fails. With a 300 ms fallback cache, that entry is also gone after the 600 ms wait,
    /// so the read fails.
    /// </summary>
    [Theory]
    [InlineData(true, 60_000, true)]
    [InlineData(false, 60_000, false)]
    [InlineData(true, 300, false)]
    public async Task OwnChain_AfterTheCacheEntryExpiresAndTheServerStops_FallsBackToTheLastValue_OnlyWhenEnabledAndHeld(
        bool fallbackEnabled, int fallbackCacheMilliseconds, bool fallsBack)
    {
        await using var server = await StubServer.StartAsync();
        var services = StubServer.OwnChainServices(server.Address);
        new SettingsClientBuilder(services)
            .WithCaching(options => options.DefaultExpiration = TimeSpan.FromMilliseconds(300))
            .WithResilience(options =>
            {
                options.RetryDelay = TimeSpan.FromMilliseconds(10);
                options.FallbackToCacheEnabled = fallbackEnabled;
                options.CacheDuration = TimeSpan.FromMilliseconds(fallbackCacheMilliseconds);
            });
        await using var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<ISettingsClient>();

        var first = await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");
        // Waiting 600 ms outlasts the 300 ms cache expiration, so the second read misses the cache
        // and reaches the stopped server.
        await Task.Delay(TimeSpan.FromMilliseconds(600));
        await server.StopAsync();
        var fallback = await client.GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", "tenant", "acme");

        // Assert.Same requires the very object from the first read, not an equal copy.
        if (fallsBack)
            Assert.Same(first.Value, fallback.Value);
        else
            Assert.Equal("Server unavailable and no cached value for feature 'checkout'", fallback.ErrorMessage);
    }

    [Fact]
    public async Task ACallThatHangs_IsStoppedByTheCallersTokenAndByThePipelineTimeout()
    {
        // A listener that never answers: the connection opens, and the call waits for a reply.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var services = StubServer.OwnChainServices($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
            new SettingsClientBuilder(services).WithResilience(options => options.Timeout = TimeSpan.FromMilliseconds(300));
            await using var provider = services.BuildServiceProvider();
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

            // This call goes to the bare SettingsClient, outside the pipeline, so only the
            // caller's 300 ms token stops the hanging call, and it surfaces as RpcException with
            // Cancelled. WaitAsync keeps the test from hanging if neither stops it.
            var error = await Assert.ThrowsAsync<RpcException>(() => provider.GetRequiredService<SettingsClient>()
                .GetFeatureSettingsAsync<ReadTests.Checkout>("checkout", cancellationToken: cancellation.Token)
                .WaitAsync(TimeSpan.FromSeconds(10)));
            // Through the ISettingsClient chain, the 300 ms pipeline timeout ends the call, which
            // comes back as a failure result rather than an exception.
            var timedOut = await provider.GetRequiredService<ISettingsClient>()
                .GetFeatureSettingsAsync<ReadTests.Checkout>("checkout")
                .WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(StatusCode.Cancelled, error.StatusCode);
            Assert.Equal("Server unavailable and no cached value for feature 'checkout'", timedOut.ErrorMessage);
        }
        finally
        {
            // Stopping in finally releases the port even when an assertion fails.
            silent.Stop();
        }
    }

    [Fact]
    public async Task CustomPipeline_RetriesOnlyTransientGrpcFailures()
    {
        // The circuit breaker is off, so failures from the first run cannot open it and change the
        // attempt count of the second.
        var pipeline = ResiliencePipelineFactory.CreateCustomPipeline(
            new ResilienceOptions { RetryDelay = TimeSpan.FromMilliseconds(1), MaxRetryAttempts = 2, CircuitBreakerEnabled = false },
            NullLogger.Instance);

        async Task<int> AttemptsFor(StatusCode status)
        {
            var attempts = 0;
            await Assert.ThrowsAsync<RpcException>(() => pipeline.ExecuteAsync(
                _ => { attempts++; throw new RpcException(new Status(status, "")); }).AsTask());
            return attempts;
        }

        // Unavailable is retried, giving 1 attempt plus MaxRetryAttempts 2, which makes 3 calls.
        // NotFound is not retried, so it makes 1 call.
        Assert.Equal(3, await AttemptsFor(StatusCode.Unavailable));
        Assert.Equal(1, await AttemptsFor(StatusCode.NotFound));
    }
}

