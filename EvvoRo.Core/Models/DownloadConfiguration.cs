/*
 * Sets the download tunables and their defaults: 4 MiB chunks (4 × 1024 × 1024 = 4,194,304 bytes),
 * up to four chunks at once, three retries after a first attempt two seconds apart, plus timeout
 * and circuit-breaker values.
 */
namespace EvvoRo.Core.Models;

/// <summary>
/// Bound from the "DownloadConfiguration" settings section; the defaults work with no settings.
/// </summary>
public class DownloadConfiguration
{
    public string DatabasePath { get; set; } = "evvoro.db";
    public int ChunkSize { get; set; } = 4 * 1024 * 1024;
    public int MaxConcurrentChunks { get; set; } = 4;
    public int MaxRetryAttempts { get; set; } = 3;
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan ChunkDownloadTimeout { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public int CircuitBreakerFailureThreshold { get; set; } = 5;
    public TimeSpan CircuitBreakerTimeout { get; set; } = TimeSpan.FromMinutes(1);
}
