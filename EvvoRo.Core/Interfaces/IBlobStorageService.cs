/*
 * Reads a remote blob: its size, a nullable MD5 string, byte-range downloads as streams, and a
 * validity check.
 */
namespace EvvoRo.Core.Interfaces;

public interface IBlobStorageService
{
    Task<long> GetBlobSizeAsync(string blobUrl, CancellationToken cancellationToken = default);
    Task<string?> GetBlobMD5Async(string blobUrl, CancellationToken cancellationToken = default);
    Task<Stream> DownloadChunkAsync(string blobUrl, long startByte, long endByte, CancellationToken cancellationToken = default);
    Task<bool> ValidateBlobAsync(string blobUrl, CancellationToken cancellationToken = default);
}
