/*
 * Runs each download as a background task. StartDownloadAsync splits the blob into byte ranges and
 * saves them. TransferAsync then fetches the unfinished ranges in parallel, each through the
 * circuit breaker and a retry loop, writes them into a presized file and saves every chunk as it
 * lands, and VerifyAsync finishes the download. _transfers is the shared state tying a download id
 * to its running task: StartTransfer adds entries, and StopTransferAsync and the task's own
 * finally remove them. Pause, Cancel and Delete stop the task and await its end before touching
 * the record.
 */
using System.Collections.Concurrent;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace EvvoRo.Core.Services;

/// <summary>
/// Downloads a blob in chunks of DownloadConfiguration.ChunkSize, each written at its offset in the
/// local file, then checks the file against the blob's Content-MD5. Every chunk's state is saved, so
/// a paused download resumes with only the chunks not yet completed.
/// </summary>
public class DownloadService : IDownloadService
{
    private readonly IStateRepository _stateRepository;
    private readonly IBlobStorageService _blobStorageService;
    private readonly IChecksumService _checksumService;
    private readonly ICircuitBreaker _circuitBreaker;
    private readonly DownloadConfiguration _configuration;
    private readonly ILogger<DownloadService> _logger;

    // The transfers running now, each with the source that stops it.
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Cancellation, Task Transfer)> _transfers = new();

    /// <summary>
    /// The progress and completion events are raised on the pool threads that run the transfer,
    /// possibly from several chunks at once.
    /// </summary>
    public event EventHandler<DownloadProgress>? ProgressChanged;
    public event EventHandler<VerificationProgress>? VerificationProgressChanged;
    public event EventHandler<DownloadItem>? DownloadCompleted;
    public event EventHandler<DownloadItem>? DownloadFailed;
    public event EventHandler<DownloadItem>? DownloadStarted;
    public event EventHandler<DownloadItem>? DownloadPaused;
    public event EventHandler<DownloadItem>? DownloadResumed;
    public event EventHandler<DownloadItem>? DownloadCancelled;

    public DownloadService(
        IStateRepository stateRepository,
        IBlobStorageService blobStorageService,
        IChecksumService checksumService,
        ICircuitBreaker circuitBreaker,
        DownloadConfiguration configuration,
        ILogger<DownloadService> logger)
    {
        _stateRepository = stateRepository;
        _blobStorageService = blobStorageService;
        _checksumService = checksumService;
        _circuitBreaker = circuitBreaker;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Saves the new download with its chunks and returns its id; the transfer goes on in the
    /// background.
    /// </summary>
    public async Task<string> StartDownloadAsync(string blobUrl, string localPath, CancellationToken cancellationToken = default)
    {
        // Validation comes first, so a missing or unreadable blob throws before any record is
        // made.
        if (!await _blobStorageService.ValidateBlobAsync(blobUrl, cancellationToken))
        {
            throw new InvalidOperationException("The blob does not exist or cannot be read.");
        }

        var totalSize = await _blobStorageService.GetBlobSizeAsync(blobUrl, cancellationToken);
        var download = new DownloadItem
        {
            Id = Guid.NewGuid().ToString(),
            BlobUrl = blobUrl,
            LocalPath = localPath,
            TotalSize = totalSize,
            Status = DownloadStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            ChunkSize = _configuration.ChunkSize
        };
        // Ranges cover the blob with inclusive ends. For example, 10,485,760 bytes at 4,194,304
        // per chunk gives 0–4,194,303, 4,194,304–8,388,607 and a short 8,388,608–10,485,759. An
        // empty blob gets no chunks and goes straight to verification.
        for (long start = 0; start < totalSize; start += download.ChunkSize)
        {
            download.Chunks.Add(new ChunkInfo
            {
                Index = download.Chunks.Count,
                StartByte = start,
                EndByte = Math.Min(start + download.ChunkSize, totalSize) - 1
            });
        }

        // The record is saved before the transfer starts, so it exists before any chunk state is
        // written for it.
        await _stateRepository.SaveDownloadAsync(download, cancellationToken);
        _logger.LogInformation("Download {DownloadId} started: {TotalSize} bytes in {ChunkCount} chunks",
            download.Id, totalSize, download.Chunks.Count);
        // DownloadStarted comes before StartTransfer, so listeners learn of the download before
        // any ProgressChanged for it.
        DownloadStarted?.Invoke(this, download);
        StartTransfer(download);
        return download.Id;
    }

    public async Task PauseDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        // Stopping first and then reloading means the record reflects every chunk the stopped
        // transfer saved.
        await StopTransferAsync(downloadId);
        var download = await GetRequiredDownloadAsync(downloadId, cancellationToken);
        // A completed, failed or cancelled download keeps its status; pausing it only stops any
        // transfer.
        if (download.Status is DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Cancelled)
        {
            return;
        }

        download.Status = DownloadStatus.Paused;
        await _stateRepository.SaveDownloadAsync(download, cancellationToken);
        DownloadPaused?.Invoke(this, download);
    }

    public async Task ResumeDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        // The reloaded item carries the saved chunk states, so the transfer fetches only the
        // chunks not yet completed.
        var download = await GetRequiredDownloadAsync(downloadId, cancellationToken);
        if (download.Status != DownloadStatus.Paused)
        {
            throw new InvalidOperationException($"Only a paused download can be resumed; this one is {download.Status}.");
        }

        // The status is not saved here; TransferAsync saves InProgress as its first step.
        download.Status = DownloadStatus.InProgress;
        DownloadResumed?.Invoke(this, download);
        StartTransfer(download);
    }

    public async Task CancelDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        await StopTransferAsync(downloadId);
        var download = await GetRequiredDownloadAsync(downloadId, cancellationToken);
        // Cancelled is set whatever the status was, Completed included, and the local file stays
        // until the download is deleted.
        download.Status = DownloadStatus.Cancelled;
        await _stateRepository.SaveDownloadAsync(download, cancellationToken);
        DownloadCancelled?.Invoke(this, download);
    }

    public Task<DownloadItem?> GetDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
        => _stateRepository.GetDownloadAsync(downloadId, cancellationToken);

    public Task<IEnumerable<DownloadItem>> GetAllDownloadsAsync(CancellationToken cancellationToken = default)
        => _stateRepository.GetAllDownloadsAsync(cancellationToken);

    /// <summary>
    /// Removes the record and its chunks, and the local file unless the download completed.
    /// </summary>
    public async Task DeleteDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        await StopTransferAsync(downloadId);
        // The record is read before it is deleted, so its status and path are still known. An
        // unknown id still gets the delete call but no file is removed.
        var download = await _stateRepository.GetDownloadAsync(downloadId, cancellationToken);
        await _stateRepository.DeleteDownloadAsync(downloadId, cancellationToken);
        if (download != null && download.Status != DownloadStatus.Completed && File.Exists(download.LocalPath))
        {
            File.Delete(download.LocalPath);
        }
    }

    /// <summary>
    /// Turns a missing record into KeyNotFoundException, which Pause, Resume and Cancel let
    /// propagate to their callers.
    /// </summary>
    private async Task<DownloadItem> GetRequiredDownloadAsync(string downloadId, CancellationToken cancellationToken)
        => await _stateRepository.GetDownloadAsync(downloadId, cancellationToken)
           ?? throw new KeyNotFoundException($"Download {downloadId} was not found.");

    // The task is created cold and started only once it is listed, so its own removal at the end
    // always finds it.
    private void StartTransfer(DownloadItem download)
    {
        var cancellation = new CancellationTokenSource();
        // Task<Task> wraps the async method. Unwrap gives the task that ends when TransferAsync
        // itself ends, not when it first yields.
        var transfer = new Task<Task>(() => TransferAsync(download, cancellation.Token));
        _transfers[download.Id] = (cancellation, transfer.Unwrap());
        // Runs on the thread pool, so the caller returns without executing any of TransferAsync on
        // its own thread.
        transfer.Start(TaskScheduler.Default);
    }

    // Waits until the transfer has stopped, so the state saved after it is not overwritten.
    private async Task StopTransferAsync(string downloadId)
    {
        // Removing the entry first means a second stop for the same id returns at once, and the
        // transfer's own removal in finally finds nothing.
        if (!_transfers.TryRemove(downloadId, out var running))
        {
            return;
        }

        // The transfer ends quietly on cancellation, so awaiting it only waits.
        running.Cancellation.Cancel();
        await running.Transfer;
        // Disposed only after the transfer has ended, since the transfer uses the token until
        // then.
        running.Cancellation.Dispose();
    }

    private async Task TransferAsync(DownloadItem download, CancellationToken cancellationToken)
    {
        try
        {
            download.Status = DownloadStatus.InProgress;
            download.StartedAt ??= DateTime.UtcNow;
            // Recomputed from completed chunks, so a resumed run starts from what was saved; for
            // example, two finished 4 MiB chunks give 8,388,608.
            download.DownloadedSize = download.Chunks.Where(c => c.IsCompleted).Sum(ChunkLength);
            await _stateRepository.SaveDownloadAsync(download, cancellationToken);

            // GetFullPath gives a bare file name its folder, the working directory.
            // CreateDirectory does nothing for a folder that already exists.
            var directory = Path.GetDirectoryName(Path.GetFullPath(download.LocalPath));
            if (directory != null)
            {
                Directory.CreateDirectory(directory);
            }

            // OpenOrCreate keeps bytes already written, so chunks from an earlier run stay in
            // place. SetLength presizes the file so each chunk can be written at its own offset in
            // any order.
            using (var file = File.OpenHandle(download.LocalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                RandomAccess.SetLength(file, download.TotalSize);
                var started = DateTime.UtcNow;
                // Counts only this run's bytes, so chunks from earlier runs do not inflate the
                // speed.
                long bytesThisRun = 0;
                // Uses at least one worker even if the setting is zero or negative. The token lets
                // Pause and Cancel stop the loop.
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, _configuration.MaxConcurrentChunks),
                    CancellationToken = cancellationToken
                };
                // ToList snapshots the unfinished chunks before the loop starts marking any of
                // them completed. A chunk that still fails after its retries ends the loop and
                // reaches the general catch.
                await Parallel.ForEachAsync(download.Chunks.Where(c => !c.IsCompleted).ToList(), options, async (chunk, token) =>
                {
                    await DownloadChunkWithRetryAsync(download, chunk, file, token);

                    long downloadedSize;
                    // Parallel bodies update these totals together, so the lock keeps each
                    // addition whole and makes the copy read inside it consistent.
                    lock (download)
                    {
                        download.DownloadedSize += ChunkLength(chunk);
                        downloadedSize = download.DownloadedSize;
                        bytesThisRun += ChunkLength(chunk);
                    }
                    // Resets any Retrying status left by DownloadChunkWithRetryAsync once a chunk
                    // succeeds.
                    download.Status = DownloadStatus.InProgress;
                    await _stateRepository.UpdateDownloadProgressAsync(download.Id, downloadedSize, download.Status, token);

                    // Speed is this run's bytes over elapsed seconds, with the time floored at
                    // 0.001 s. For example, 8,388,608 bytes in 4 s is 2,097,152 B/s, and with
                    // 2,097,152 bytes left the estimate is 1 s.
                    var speed = bytesThisRun / Math.Max((DateTime.UtcNow - started).TotalSeconds, 0.001);
                    ProgressChanged?.Invoke(this, new DownloadProgress
                    {
                        DownloadId = download.Id,
                        BytesDownloaded = downloadedSize,
                        TotalBytes = download.TotalSize,
                        PercentageComplete = download.ProgressPercentage,
                        Status = download.Status,
                        DownloadSpeedBytesPerSecond = speed,
                        EstimatedTimeRemaining = TimeSpan.FromSeconds((download.TotalSize - downloadedSize) / speed)
                    });
                });
            }

            // Reached only when every chunk has completed, because a failed chunk throws out of
            // the loop.
            await VerifyAsync(download, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Pause and Cancel save the state themselves once the transfer has stopped.
        }
        catch (Exception ex)
        {
            // Any other error, including a cancellation not caused by this transfer's token, marks
            // the download failed.
            await FailAsync(download, ex.Message);
        }
        finally
        {
            // Clears the entry when the transfer ends on its own; after a stop, the entry was
            // already removed.
            _transfers.TryRemove(download.Id, out _);
        }
    }

    private async Task DownloadChunkWithRetryAsync(DownloadItem download, ChunkInfo chunk, SafeFileHandle file, CancellationToken cancellationToken)
    {
        // attempt counts from 1 and the filter allows a retry while attempt ≤ MaxRetryAttempts.
        // With 3 there are up to four tries, and the fourth failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The whole chunk is buffered before writing, so a failed fetch writes nothing to
                // the file.
                using var content = new MemoryStream();
                // Only the fetch goes through the circuit breaker; writing and saving happen
                // outside it.
                await _circuitBreaker.ExecuteAsync(async () =>
                {
                    await using var stream = await _blobStorageService.DownloadChunkAsync(download.BlobUrl, chunk.StartByte, chunk.EndByte, cancellationToken);
                    await stream.CopyToAsync(content, cancellationToken);
                }, cancellationToken);

                // GetBuffer avoids a copy. Only the first Length bytes are valid, and they land at
                // the chunk's StartByte offset.
                await RandomAccess.WriteAsync(file, content.GetBuffer().AsMemory(0, (int)content.Length), chunk.StartByte, cancellationToken);
                // Rewound so the checksum reads the chunk from its start, not from the end where
                // the copy left it.
                content.Position = 0;
                chunk.Checksum = await _checksumService.CalculateChecksumAsync(content, cancellationToken);
                chunk.CompletedAt = DateTime.UtcNow;
                // Marked completed only after the write and checksum, then saved at once, so a
                // later stop keeps it.
                chunk.IsCompleted = true;
                await _stateRepository.SaveChunkAsync(download.Id, chunk, cancellationToken);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt <= _configuration.MaxRetryAttempts)
            {
                _logger.LogWarning(ex, "Chunk {ChunkIndex} of download {DownloadId} failed (attempt {Attempt}), retrying",
                    chunk.Index, download.Id, attempt);
                // Retrying is saved with the current progress; the next successful chunk sets
                // InProgress again.
                download.Status = DownloadStatus.Retrying;
                await _stateRepository.UpdateDownloadProgressAsync(download.Id, download.DownloadedSize, download.Status, cancellationToken);
                // OperationCanceledException is never retried, and the token also cuts this wait
                // short on pause or cancel.
                await Task.Delay(_configuration.RetryDelay, cancellationToken);
            }
        }
    }

    // A blob without a published Content-MD5 is not verified.
    private async Task VerifyAsync(DownloadItem download, CancellationToken cancellationToken)
    {
        // Null means the blob publishes no Content-MD5, and verification is skipped.
        var expectedChecksum = await _blobStorageService.GetBlobMD5Async(download.BlobUrl, cancellationToken);
        if (expectedChecksum != null)
        {
            // Starts at -1 so the first report, even 0%, is raised.
            var lastPercent = -1;
            var progress = new ReportingProgress(percent =>
            {
                // Raises an event only when the whole percent changes: 12.3 and 12.9 give one
                // event, and 13.1 gives the next.
                if ((int)percent == lastPercent) return;
                lastPercent = (int)percent;
                VerificationProgressChanged?.Invoke(this, new VerificationProgress { DownloadId = download.Id, PercentageComplete = percent });
            });
            var checksum = await _checksumService.CalculateFileChecksumWithProgressAsync(download.LocalPath, progress, cancellationToken);
            // Ordinal string equality, so both checksums must come in the same format.
            if (checksum != expectedChecksum)
            {
                // On a mismatch the download fails, and neither Checksum nor CompletedAt is set.
                await FailAsync(download, "checksum mismatch");
                return;
            }
            download.Checksum = checksum;
        }

        download.CompletedAt = DateTime.UtcNow;
        download.Status = DownloadStatus.Completed;
        await _stateRepository.SaveDownloadAsync(download, cancellationToken);
        _logger.LogInformation("Download {DownloadId} completed", download.Id);
        DownloadCompleted?.Invoke(this, download);
    }

    private async Task FailAsync(DownloadItem download, string errorMessage)
    {
        _logger.LogError("Download {DownloadId} failed: {ErrorMessage}", download.Id, errorMessage);
        download.Status = DownloadStatus.Failed;
        download.ErrorMessage = errorMessage;
        // Saved without a token, so the failure is recorded even when the transfer's token is
        // already cancelled.
        await _stateRepository.SaveDownloadAsync(download);
        DownloadFailed?.Invoke(this, download);
    }

    /// <summary>
    /// Ends are inclusive, so 0–4,194,303 is 4,194,304 bytes.
    /// </summary>
    private static long ChunkLength(ChunkInfo chunk) => chunk.EndByte - chunk.StartByte + 1;

    // Reports on the calling thread, unlike Progress<T>, so no report arrives after the result.
    private sealed class ReportingProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
