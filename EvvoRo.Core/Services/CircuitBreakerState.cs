/*
 * Lists the three states a circuit breaker can be in.
 */
namespace EvvoRo.Core.Services;

public enum CircuitBreakerState
{
    Closed,
    Open,
    HalfOpen
}
