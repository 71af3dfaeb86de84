/*
 * Exercises a CircuitBreaker with a threshold of three failures and checks four behaviours: it
 * opens only on consecutive failures, it rejects calls while open, it lets a trial call through
 * after its timeout, and it does not count cancellations.
 */
using EvvoRo.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvvoRo.Tests;

public class CircuitBreakerTests
{
    private static CircuitBreaker Create(TimeSpan timeout) => new(3, timeout, NullLogger<CircuitBreaker>.Instance);

    /// <summary>
    /// Any exception type satisfies the assertion, so the helper passes whatever the breaker
    /// throws.
    /// </summary>
    private static Task FailAsync(CircuitBreaker breaker, Exception exception)
        => Assert.ThrowsAnyAsync<Exception>(() => breaker.ExecuteAsync(() => Task.FromException(exception)));

    private static async Task OpenAsync(CircuitBreaker breaker)
    {
        for (var i = 0; i < 3; i++) await FailAsync(breaker, new IOException());
    }

    [Fact]
    public async Task Opens_after_the_threshold_of_consecutive_failures_and_rejects_calls()
    {
        var breaker = Create(TimeSpan.FromMinutes(1));
        await FailAsync(breaker, new IOException());
        await FailAsync(breaker, new IOException());
        // A success between failures resets the count: two failures, a success, then two more
        // still leave the breaker closed, and only the third in a row opens it.
        Assert.Equal(1, await breaker.ExecuteAsync(() => Task.FromResult(1)));
        await FailAsync(breaker, new IOException());
        await FailAsync(breaker, new IOException());
        Assert.False(breaker.IsOpen);

        await FailAsync(breaker, new IOException());
        Assert.True(breaker.IsOpen);

        var called = false;
        // The delegate would set called; its staying false shows that an open breaker rejects the
        // call without running it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => breaker.ExecuteAsync(() => Task.FromResult(called = true)));
        Assert.False(called);
    }

    [Fact]
    public async Task Half_opens_after_the_timeout_and_closes_on_success()
    {
        var breaker = Create(TimeSpan.FromMilliseconds(50));
        await OpenAsync(breaker);
        // Waits twice the timeout, so the breaker is due to let a trial call through.
        await Task.Delay(100);

        Assert.Equal(2, await breaker.ExecuteAsync(() => Task.FromResult(2)));

        Assert.False(breaker.IsOpen);
        await FailAsync(breaker, new IOException());
        // One failure after the closing success does not reopen the breaker, so a success also
        // clears the count.
        Assert.False(breaker.IsOpen);
    }

    [Fact]
    public async Task A_failure_while_half_open_reopens_at_once()
    {
        var breaker = Create(TimeSpan.FromMilliseconds(50));
        await OpenAsync(breaker);
        await Task.Delay(100);

        await FailAsync(breaker, new IOException());

        Assert.True(breaker.IsOpen);
    }

    [Fact]
    public async Task Cancellations_are_not_counted_as_failures()
    {
        var breaker = Create(TimeSpan.FromMinutes(1));

        for (var i = 0; i < 5; i++) await FailAsync(breaker, new OperationCanceledException());

        Assert.False(breaker.IsOpen);
    }
}
