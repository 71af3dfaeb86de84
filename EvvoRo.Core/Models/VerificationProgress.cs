/*
 * Reports how far checksum verification of one download has read.
 */
namespace EvvoRo.Core.Models;

public class VerificationProgress
{
    public string DownloadId { get; set; } = string.Empty;
    public double PercentageComplete { get; set; }
}
