/*
 * Carries one report from DownloadService.ProgressChanged: bytes, percent, speed over the current
 * run and estimated time left.
 */
namespace EvvoRo.Core.Models;

public class DownloadProgress
{
    public string DownloadId { get; set; } = string.Empty;
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public double PercentageComplete { get; set; }
    public DownloadStatus Status { get; set; }
    public double DownloadSpeedBytesPerSecond { get; set; }
    public TimeSpan EstimatedTimeRemaining { get; set; }
}
