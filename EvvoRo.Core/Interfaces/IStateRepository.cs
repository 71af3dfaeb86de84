/*
 * Persists downloads and their chunks: full saves and loads, a narrow update of progress and
 * status, per-chunk saves and reads, and deletion by download id.
 */
using EvvoRo.Core.Models;

namespace EvvoRo.Core.Interfaces;

public interface IStateRepository
{
    Task SaveDownloadAsync(DownloadItem download, CancellationToken cancellationToken = default);
    Task<DownloadItem?> GetDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
    Task<IEnumerable<DownloadItem>> GetAllDownloadsAsync(CancellationToken cancellationToken = default);
    Task UpdateDownloadProgressAsync(string downloadId, long downloadedSize, DownloadStatus status, CancellationToken cancellationToken = default);
    Task SaveChunkAsync(string downloadId, ChunkInfo chunk, CancellationToken cancellationToken = default);
    Task<IEnumerable<ChunkInfo>> GetChunksAsync(string downloadId, CancellationToken cancellationToken = default);
    Task DeleteDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
}
