/*
 * Runs async operations, with or without a result, through a breaker whose IsOpen flag callers can
 * check.
 */
namespace EvvoRo.Core.Interfaces;

public interface ICircuitBreaker
{
    Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default);
    Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken = default);
    bool IsOpen { get; }
}
