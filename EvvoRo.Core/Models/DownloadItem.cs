/*
 * Holds one download's record: its source, target, sizes, status, timestamps, final checksum and
 * its list of chunks.
 */
namespace EvvoRo.Core.Models;

/// <summary>
/// One download as SqliteStateRepository stores it, with its chunks.
/// </summary>
public class DownloadItem
{
    public string Id { get; set; } = string.Empty;
    public string BlobUrl { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public long DownloadedSize { get; set; }
    public DownloadStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Checksum { get; set; }
    public int ChunkSize { get; set; }
    public List<ChunkInfo> Chunks { get; set; } = new();

    /// <summary>
    /// Percent of TotalSize done: for example, 2,621,440 of 10,485,760 bytes gives 25.0. A
    /// TotalSize of zero gives 0 instead of dividing by zero.
    /// </summary>
    public double ProgressPercentage => TotalSize > 0 ? DownloadedSize * 100.0 / TotalSize : 0;
}
