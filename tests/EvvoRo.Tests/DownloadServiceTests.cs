/*
 * Runs the real download service against Azurite, through chunked transfer, checksum verification
 * and the SQLite state store. The tests cover completion, private blobs, pause and resume, cancel,
 * delete, checksum mismatch, retries and missing blobs. Each test gets its own temp directory and
 * service provider, so its database starts empty. The blob container is shared across the
 * collection, and each test uses its own blob name. Tests wait on the service's events through
 * NextEventAsync and subscribe before the download starts, so a fast event is not missed.
 */
using System.Security.Cryptography;
using Azure.Storage.Blobs;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace EvvoRo.Tests;

[Collection("Azurite")]
public sealed class DownloadServiceTests : IDisposable
{
    private readonly AzuriteFixture _azurite;
    private readonly string _directory = Directory.CreateTempSubdirectory("evvoro-").FullName;
    private readonly ServiceProvider _services;
    private readonly IDownloadService _downloads;

    public DownloadServiceTests(AzuriteFixture azurite)
    {
        _azurite = azurite;
        // Settings from BuildServices: 16 KiB chunks, one chunk at a time, two retries 50 ms
        // apart, and the database in _directory.
        _services = AzuriteFixture.BuildServices(_directory);
        _downloads = _services.GetRequiredService<IDownloadService>();
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Download_completes_with_the_blobs_bytes_and_checksum()
    {
        var content = AzuriteFixture.RandomBytes(100_000);
        var url = await _azurite.UploadAsync("complete.bin", content);
        var path = Path.Combine(_directory, "out", "complete.bin");
        // Matched by path, so only this download's event completes the task.
        var completed = NextEventAsync<DownloadItem>(h => _downloads.DownloadCompleted += h, d => d.LocalPath == path);
        var verified = NextEventAsync<VerificationProgress>(h => _downloads.VerificationProgressChanged += h, p => p.PercentageComplete == 100);

        var id = await _downloads.StartDownloadAsync(url, path);
        await completed;
        await verified;

        Assert.Equal(content, await File.ReadAllBytesAsync(path));
        var stored = await _downloads.GetDownloadAsync(id);
        Assert.NotNull(stored);
        Assert.Equal(DownloadStatus.Completed, stored.Status);
        Assert.Equal(Convert.ToBase64String(MD5.HashData(content)), stored.Checksum);
        Assert.Equal(content.Length, stored.DownloadedSize);
        // 100,000 bytes in 16,384-byte chunks: six full chunks cover 98,304 bytes, and the seventh
        // runs from 98,304 to 99,999, so EndByte is inclusive.
        Assert.Equal(7, stored.Chunks.Count);
        Assert.All(stored.Chunks, c => Assert.True(c.IsCompleted));
        Assert.Equal(99_999, stored.Chunks[^1].EndByte);
        // The fresh database holds only this download.
        Assert.Equal(id, Assert.Single(await _downloads.GetAllDownloadsAsync()).Id);
    }

    [Fact]
    public async Task Private_blob_downloads_with_the_configured_connection_string()
    {
        // Created without public access, so this blob can only be read with credentials.
        var container = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient("private");
        await container.CreateIfNotExistsAsync();
        var content = AzuriteFixture.RandomBytes(50_000);
        await container.GetBlobClient("setup.bin").UploadAsync(BinaryData.FromBytes(content), overwrite: true);
        // A second provider over the same _directory, and so the same database file, configured
        // with the Azurite connection string.
        using var services = AzuriteFixture.BuildServices(_directory, ("ConnectionStrings:AzureStorage", "UseDevelopmentStorage=true"));
        var downloads = services.GetRequiredService<IDownloadService>();
        var path = Path.Combine(_directory, "private.bin");
        var completed = NextEventAsync<DownloadItem>(h => downloads.DownloadCompleted += h, d => d.LocalPath == path);

        await downloads.StartDownloadAsync(container.GetBlobClient("setup.bin").Uri.ToString(), path);

        Assert.Equal(DownloadStatus.Completed, (await completed).Status);
        Assert.Equal(content, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task Paused_download_resumes_with_only_the_missing_chunks_into_the_same_file()
    {
        // 2,000,000 bytes make 123 chunks of 16 KiB fetched one at a time, long enough to pause
        // part way.
        var content = AzuriteFixture.RandomBytes(2_000_000);
        var url = await _azurite.UploadAsync("resume.bin", content);
        var path = Path.Combine(_directory, "resume.bin");

        var id = await StartAndWaitForProgressAsync(url, path);
        await _downloads.PauseDownloadAsync(id);

        var paused = await _downloads.GetDownloadAsync(id);
        Assert.Equal(DownloadStatus.Paused, paused!.Status);
        var doneBefore = paused.Chunks.Where(c => c.IsCompleted).ToList();
        Assert.NotEmpty(doneBefore);
        // Pausing after the first progress event leaves some chunks done and some not, which is
        // the case the resume must handle.
        Assert.True(doneBefore.Count < paused.Chunks.Count);

        var completed = NextEventAsync<DownloadItem>(h => _downloads.DownloadCompleted += h, d => d.Id == id);
        await _downloads.ResumeDownloadAsync(id);
        await completed;

        Assert.Equal(content, await File.ReadAllBytesAsync(path));
        var resumed = await _downloads.GetDownloadAsync(id);
        Assert.Equal(DownloadStatus.Completed, resumed!.Status);
        foreach (var chunk in doneBefore)
        {
            // Unchanged CompletedAt values show that chunks finished before the pause were not
            // fetched again.
            Assert.Equal(chunk.CompletedAt, resumed.Chunks[chunk.Index].CompletedAt);
        }
    }

    [Fact]
    public async Task Cancelled_download_stops_and_is_saved_as_cancelled()
    {
        var url = await _azurite.UploadAsync("cancel.bin", AzuriteFixture.RandomBytes(2_000_000));
        var id = await StartAndWaitForProgressAsync(url, Path.Combine(_directory, "cancel.bin"));
        var cancelled = NextEventAsync<DownloadItem>(h => _downloads.DownloadCancelled += h, d => d.Id == id);

        await _downloads.CancelDownloadAsync(id);
        await cancelled;
        // The size is read right after the cancel event; after a 300 ms wait it must not have
        // grown, so no chunk keeps writing after cancellation.
        var downloadedSize = (await _downloads.GetDownloadAsync(id))!.DownloadedSize;
        await Task.Delay(300);

        var stored = await _downloads.GetDownloadAsync(id);
        Assert.Equal(DownloadStatus.Cancelled, stored!.Status);
        Assert.Equal(downloadedSize, stored.DownloadedSize);
        Assert.True(stored.DownloadedSize < stored.TotalSize);
    }

    [Fact]
    public async Task Delete_removes_the_record_its_chunks_and_the_unfinished_file()
    {
        var url = await _azurite.UploadAsync("delete.bin", AzuriteFixture.RandomBytes(2_000_000));
        var path = Path.Combine(_directory, "delete.bin");
        var id = await StartAndWaitForProgressAsync(url, path);

        await _downloads.DeleteDownloadAsync(id);

        Assert.Null(await _downloads.GetDownloadAsync(id));
        // Chunk rows are queried from the repository itself, outside IDownloadService.
        Assert.Empty(await _services.GetRequiredService<IStateRepository>().GetChunksAsync(id));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Delete_keeps_the_file_of_a_completed_download()
    {
        var url = await _azurite.UploadAsync("keep.bin", AzuriteFixture.RandomBytes(10_000));
        var path = Path.Combine(_directory, "keep.bin");
        var completed = NextEventAsync<DownloadItem>(h => _downloads.DownloadCompleted += h, d => d.LocalPath == path);
        var id = await _downloads.StartDownloadAsync(url, path);
        await completed;

        await _downloads.DeleteDownloadAsync(id);

        Assert.Null(await _downloads.GetDownloadAsync(id));
        // Unlike the unfinished file in the previous test, a completed file stays on disk after
        // its record is deleted.
        Assert.True(File.Exists(path));
    }

    [Fact]
    public async Task Blob_whose_content_md5_does_not_match_ends_failed()
    {
        // The stored Content-MD5 is replaced with the hash of other bytes, so verification against
        // the downloaded content fails.
        var url = await _azurite.UploadAsync("mismatch.bin", AzuriteFixture.RandomBytes(50_000), contentMd5: MD5.HashData([1, 2, 3]));
        var path = Path.Combine(_directory, "mismatch.bin");
        var failed = NextEventAsync<DownloadItem>(h => _downloads.DownloadFailed += h, d => d.LocalPath == path);

        var id = await _downloads.StartDownloadAsync(url, path);
        await failed;

        var stored = await _downloads.GetDownloadAsync(id);
        Assert.Equal(DownloadStatus.Failed, stored!.Status);
        Assert.Equal("checksum mismatch", stored.ErrorMessage);
        // A failed verification leaves no completion time.
        Assert.Null(stored.CompletedAt);
    }

    [Fact]
    public async Task Chunks_that_keep_failing_are_retried_then_the_download_fails()
    {
        var url = await _azurite.UploadAsync("vanishing.bin", AzuriteFixture.RandomBytes(2_000_000));
        var path = Path.Combine(_directory, "vanishing.bin");
        var retrying = NextEventAsync<DownloadItem>(h => _downloads.DownloadFailed += h, d => d.LocalPath == path);

        var id = await StartAndWaitForProgressAsync(url, path);
        // Deleting the blob mid-download makes later chunk requests fail; with MaxRetryAttempts 2
        // and a 50 ms delay, the service gives up and raises DownloadFailed.
        await _azurite.Container.DeleteBlobAsync("vanishing.bin");
        var failed = await retrying;

        Assert.Equal(DownloadStatus.Failed, failed.Status);
        Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));
        Assert.Equal(DownloadStatus.Failed, (await _downloads.GetDownloadAsync(id))!.Status);
    }

    [Fact]
    public async Task Blob_that_does_not_exist_is_refused_and_nothing_is_saved()
    {
        var url = _azurite.Container.GetBlobClient("missing.bin").Uri.ToString();

        // A missing blob is refused before any record is saved, as the empty list below shows.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _downloads.StartDownloadAsync(url, Path.Combine(_directory, "missing.bin")));

        Assert.Empty(await _downloads.GetAllDownloadsAsync());
    }

    private async Task<string> StartAndWaitForProgressAsync(string url, string path)
    {
        // Accepts the first progress event of any download; the assertion then checks that it
        // belongs to this one.
        var progressed = NextEventAsync<DownloadProgress>(h => _downloads.ProgressChanged += h, _ => true);
        var id = await _downloads.StartDownloadAsync(url, path);
        Assert.Equal(id, (await progressed).DownloadId);
        return id;
    }

    private static Task<T> NextEventAsync<T>(Action<EventHandler<T>> subscribe, Func<T, bool> match)
    {
        // Continuations run asynchronously, so the awaiting test does not resume inline on the
        // thread that raises the event.
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, e) =>
        {
            // TrySetResult ignores later matches, since the handler is never removed and may fire
            // again.
            if (match(e)) source.TrySetResult(e);
        });
        // Fails with a TimeoutException if no matching event arrives within 30 seconds.
        return source.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
