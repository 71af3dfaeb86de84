/*
 * Runs async operations through a three-state breaker shared by every caller: Closed lets calls
 * through, Open rejects them with InvalidOperationException, and HalfOpen lets calls through on
 * trial. Each call runs CheckState first and then the operation, whose outcome goes to OnSuccess
 * or OnFailure. Those update the shared count, time and state under one lock. Cancellations are
 * rethrown but never counted as failures.
 */
using EvvoRo.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace EvvoRo.Core.Services;

public class CircuitBreaker : ICircuitBreaker
{
    private readonly int _failureThreshold;
    private readonly TimeSpan _timeout;
    private readonly ILogger<CircuitBreaker> _logger;
    
    /// <summary>
    /// Counts failures since the last success, because any success resets it to zero.
    /// </summary>
    private int _failureCount;
    /// <summary>
    /// Time of the latest counted failure, from which the Open timeout is measured.
    /// </summary>
    private DateTime _lastFailureTime;
    private CircuitBreakerState _state;
    private readonly object _lock = new();

    public CircuitBreaker(int failureThreshold, TimeSpan timeout, ILogger<CircuitBreaker> logger)
    {
        _failureThreshold = failureThreshold;
        _timeout = timeout;
        _logger = logger;
    }

    public bool IsOpen => _state == CircuitBreakerState.Open;

    public async Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default)
    {
        CheckState();
        
        // Read again after CheckState has had the chance to move Open to HalfOpen, so only an Open
        // breaker whose timeout has not yet passed rejects the call.
        if (_state == CircuitBreakerState.Open)
        {
            throw new InvalidOperationException("Circuit breaker is open. Operation cannot be executed.");
        }

        try
        {
            var result = await operation();
            OnSuccess();
            return result;
        }
        catch (Exception ex)
        {
            OnFailure(ex);
            throw;
        }
    }

    public async Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken = default)
    {
        CheckState();
        
        if (_state == CircuitBreakerState.Open)
        {
            throw new InvalidOperationException("Circuit breaker is open. Operation cannot be executed.");
        }

        try
        {
            await operation();
            OnSuccess();
        }
        catch (Exception ex)
        {
            OnFailure(ex);
            throw;
        }
    }

    private void CheckState()
    {
        lock (_lock)
        {
            if (_state == CircuitBreakerState.HalfOpen)
            {
                // Already half-open, allow operation
                return;
            }
            
            // With a 30-second timeout and the last failure at t=0 s, a call at t=29 s stays Open
            // and is rejected, while a call at t=30 s moves the breaker to HalfOpen.
            if (_state == CircuitBreakerState.Open && 
                DateTime.UtcNow - _lastFailureTime >= _timeout)
            {
                _state = CircuitBreakerState.HalfOpen;
                _logger.LogInformation("Circuit breaker moving from Open to Half-Open state");
            }
        }
    }

    private void OnSuccess()
    {
        lock (_lock)
        {
            _failureCount = 0;
            if (_state == CircuitBreakerState.HalfOpen)
            {
                _state = CircuitBreakerState.Closed;
                _logger.LogInformation("Circuit breaker closed after successful operation");
            }
        }
    }

    private void OnFailure(Exception ex)
    {
        // Don't count cancellations as failures
        if (ex is OperationCanceledException or TaskCanceledException)
        {
            _logger.LogDebug("Circuit breaker: Ignoring cancellation exception (not a failure)");
            return;
        }

        lock (_lock)
        {
            _failureCount++;
            _lastFailureTime = DateTime.UtcNow;
            
            // _failureCount is not reset on moving to HalfOpen, so a failed trial call pushes it
            // past the threshold and reopens the breaker at once; a threshold of zero or less
            // opens on the first failure.
            if (_failureCount >= _failureThreshold)
            {
                _state = CircuitBreakerState.Open;
                _logger.LogWarning(ex, "Circuit breaker opened due to {FailureCount} failures", _failureCount);
            }
            else
            {
                _logger.LogDebug("Circuit breaker: Failure {CurrentFailures}/{Threshold}. ErrorType: {ErrorType}", 
                    _failureCount, _failureThreshold, ex.GetType().Name);
            }
        }
    }
}
