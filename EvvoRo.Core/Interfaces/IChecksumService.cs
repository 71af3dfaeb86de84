/*
 * Computes checksum strings over a stream or a file, optionally reporting progress, and checks a
 * file against an expected checksum.
 */
namespace EvvoRo.Core.Interfaces;

public interface IChecksumService
{
    Task<string> CalculateChecksumAsync(Stream stream, CancellationToken cancellationToken = default);
    Task<string> CalculateFileChecksumAsync(string filePath, CancellationToken cancellationToken = default);
    Task<string> CalculateFileChecksumWithProgressAsync(string filePath, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    Task<bool> ValidateChecksumAsync(string filePath, string expectedChecksum, CancellationToken cancellationToken = default);
}
