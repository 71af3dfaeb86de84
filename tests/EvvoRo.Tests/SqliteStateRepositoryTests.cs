/*
 * Tests SqliteStateRepository against a database file in a temp directory. Records and chunks must
 * survive closing and reopening, dates must come back as UTC, and downloads must be listed newest
 * first. Progress updates must change only size and status, and saving a chunk with an existing
 * index must replace it.
 */
using EvvoRo.Core.Data;
using EvvoRo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvvoRo.Tests;

public sealed class SqliteStateRepositoryTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("evvoro-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private SqliteStateRepository Open()
        => new($"Data Source={Path.Combine(_directory, "state.db")};Pooling=False", NullLogger<SqliteStateRepository>.Instance);

    /// <summary>
    /// Chunks are listed out of index order, 1 then 0, to show that they come back sorted by index.
    /// </summary>
    private static DownloadItem NewDownload(string id, DateTime createdAt) => new()
    {
        Id = id,
        BlobUrl = "http://storage.test/container/setup.exe",
        LocalPath = "/downloads/setup.exe",
        TotalSize = 300,
        DownloadedSize = 100,
        Status = DownloadStatus.InProgress,
        CreatedAt = createdAt,
        StartedAt = createdAt.AddSeconds(1),
        ChunkSize = 100,
        Chunks =
        {
            new ChunkInfo { Index = 1, StartByte = 100, EndByte = 199 },
            new ChunkInfo { Index = 0, StartByte = 0, EndByte = 99, IsCompleted = true, Checksum = "abc==", CompletedAt = createdAt.AddSeconds(2) }
        }
    };

    [Fact]
    public async Task Downloads_and_chunks_are_kept_across_instances()
    {
        var createdAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // The first repository is disposed before the second one opens the same file.
        using (var repository = Open())
        {
            await repository.SaveDownloadAsync(NewDownload("older", createdAt));
            await repository.SaveDownloadAsync(NewDownload("newer", createdAt.AddHours(1)));
        }

        using var reopened = Open();
        var download = await reopened.GetDownloadAsync("older");

        Assert.NotNull(download);
        Assert.Equal(("http://storage.test/container/setup.exe", "/downloads/setup.exe", 300L, 100L, DownloadStatus.InProgress, 100),
            (download.BlobUrl, download.LocalPath, download.TotalSize, download.DownloadedSize, download.Status, download.ChunkSize));
        // Dates keep both their value and their UTC kind through storage.
        Assert.Equal((createdAt, DateTimeKind.Utc), (download.CreatedAt, download.CreatedAt.Kind));
        Assert.Equal((createdAt.AddSeconds(1), DateTimeKind.Utc), (download.StartedAt, download.StartedAt?.Kind));
        Assert.Equal((createdAt.AddSeconds(2), DateTimeKind.Utc), (download.Chunks[0].CompletedAt, download.Chunks[0].CompletedAt?.Kind));
        Assert.Null(download.CompletedAt);
        Assert.Null(download.ErrorMessage);
        Assert.Equal([0, 1], download.Chunks.Select(c => c.Index));
        Assert.Equal(("abc==", true, 99L), (download.Chunks[0].Checksum, download.Chunks[0].IsCompleted, download.Chunks[0].EndByte));
        Assert.Equal((null, false, null), (download.Chunks[1].Checksum, download.Chunks[1].IsCompleted, download.Chunks[1].CompletedAt));
        // Newest CreatedAt comes first: "newer" was created an hour after "older".
        Assert.Equal(["newer", "older"], (await reopened.GetAllDownloadsAsync()).Select(d => d.Id));
        // An unknown id gives null, not an exception.
        Assert.Null(await reopened.GetDownloadAsync("unknown"));
    }

    [Fact]
    public async Task Progress_updates_change_only_size_and_status_and_chunks_are_replaced_by_index()
    {
        using var repository = Open();
        var download = NewDownload("id", DateTime.UtcNow);
        await repository.SaveDownloadAsync(download);

        // Changes only DownloadedSize and Status; TotalSize 300 and StartedAt must stay as saved.
        await repository.UpdateDownloadProgressAsync("id", 200, DownloadStatus.Retrying);
        await repository.SaveChunkAsync("id", new ChunkInfo { Index = 1, StartByte = 100, EndByte = 199, IsCompleted = true, Checksum = "def==" });

        var stored = await repository.GetDownloadAsync("id");
        Assert.Equal((200L, DownloadStatus.Retrying, 300L), (stored!.DownloadedSize, stored.Status, stored.TotalSize));
        Assert.Equal(download.StartedAt, stored.StartedAt);
        var chunks = (await repository.GetChunksAsync("id")).ToList();
        // Saving index 1 again replaced that row instead of adding a third.
        Assert.Equal(2, chunks.Count);
        Assert.Equal(("def==", true), (chunks[1].Checksum, chunks[1].IsCompleted));
    }
}
