/*
 * Drives downloads of blobs to local paths. StartDownloadAsync returns an id string, and that id
 * is passed to pause, resume, cancel, query or delete the download. Events carry progress and
 * verification progress, and each lifecycle change passes along the affected DownloadItem.
 */
using EvvoRo.Core.Models;

namespace EvvoRo.Core.Interfaces;

public interface IDownloadService
{
    Task<string> StartDownloadAsync(string blobUrl, string localPath, CancellationToken cancellationToken = default);
    Task PauseDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
    Task ResumeDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
    Task CancelDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
    Task<DownloadItem?> GetDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
    Task<IEnumerable<DownloadItem>> GetAllDownloadsAsync(CancellationToken cancellationToken = default);
    Task DeleteDownloadAsync(string downloadId, CancellationToken cancellationToken = default);
    
    event EventHandler<DownloadProgress>? ProgressChanged;
    event EventHandler<VerificationProgress>? VerificationProgressChanged;
    event EventHandler<DownloadItem>? DownloadCompleted;
    event EventHandler<DownloadItem>? DownloadFailed;
    event EventHandler<DownloadItem>? DownloadStarted;
    event EventHandler<DownloadItem>? DownloadPaused;
    event EventHandler<DownloadItem>? DownloadResumed;
    event EventHandler<DownloadItem>? DownloadCancelled;
}
