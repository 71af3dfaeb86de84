/*
 * Persists download records and their per-chunk progress in a SQLite database through one
 * connection that the constructor opens and keeps open until Dispose. Every public method first
 * awaits a one-slot semaphore, so calls run one at a time on that shared connection. The private
 * chunk helpers take no lock and are called only from methods that already hold it. Downloads rows
 * hold one DownloadItem each, and Chunks rows hold its ChunkInfo entries keyed by download id and
 * chunk index. Timestamps are stored as round-trip ("O") strings and enums and flags as integers;
 * ReadDownloadFromReader and the chunk readers reverse those conversions.
 */
using System.Globalization;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace EvvoRo.Core.Data;

public class SqliteStateRepository : IStateRepository, IDisposable
{
    /// <summary>
    /// Shared by every command in this class; InitializeDatabase opens it once and nothing here
    /// reopens it.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly ILogger<SqliteStateRepository> _logger;
    /// <summary>
    /// An initial and maximum count of 1 makes this an awaitable mutex. It is not reentrant, so
    /// methods that already hold it call the Internal helpers instead of the public GetChunksAsync
    /// and SaveChunkAsync, which would wait on themselves.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    
    /// <summary>
    /// Opens the connection and creates the schema synchronously, so a bad connection string or an
    /// unusable database file surfaces as an exception from the constructor.
    /// </summary>
    public SqliteStateRepository(string connectionString, ILogger<SqliteStateRepository> logger)
    {
        _connection = new SqliteConnection(connectionString);
        _logger = logger;
        InitializeDatabase();
    }
    
    private void InitializeDatabase()
    {
        _connection.Open();

        // IF NOT EXISTS lets this run on every start. An existing database keeps its rows, and a
        // table already created with different columns is left as it is.
        var createDownloadsTable = @"
            CREATE TABLE IF NOT EXISTS Downloads (
                Id TEXT PRIMARY KEY,
                BlobUrl TEXT NOT NULL,
                LocalPath TEXT NOT NULL,
                TotalSize INTEGER NOT NULL,
                DownloadedSize INTEGER NOT NULL,
                Status INTEGER NOT NULL,
                CreatedAt TEXT NOT NULL,
                StartedAt TEXT,
                CompletedAt TEXT,
                ErrorMessage TEXT,
                Checksum TEXT,
                ChunkSize INTEGER NOT NULL
            )";

        // The composite key allows one row per chunk index per download, so saving the same index
        // again overwrites that row. The foreign key ties chunk rows to their parent download's
        // deletion.
        var createChunksTable = @"
            CREATE TABLE IF NOT EXISTS Chunks (
                DownloadId TEXT NOT NULL,
                ChunkIndex INTEGER NOT NULL,
                StartByte INTEGER NOT NULL,
                EndByte INTEGER NOT NULL,
                IsCompleted INTEGER NOT NULL,
                Checksum TEXT,
                CompletedAt TEXT,
                PRIMARY KEY (DownloadId, ChunkIndex),
                FOREIGN KEY (DownloadId) REFERENCES Downloads (Id) ON DELETE CASCADE
            )";

        // One command object is reused for both statements by swapping its CommandText.
        using var command = new SqliteCommand(createDownloadsTable, _connection);
        command.ExecuteNonQuery();

        command.CommandText = createChunksTable;
        command.ExecuteNonQuery();
    }
    
    public async Task SaveDownloadAsync(DownloadItem download, CancellationToken cancellationToken = default)
    {
        // If the token is cancelled while waiting, WaitAsync throws before the try block, so
        // Release is never called for a slot that was not taken.
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // INSERT OR REPLACE makes this an upsert keyed on Id. A new download inserts a row,
            // and an existing one has all twelve columns overwritten from the object.
            var sql = @"
                INSERT OR REPLACE INTO Downloads 
                (Id, BlobUrl, LocalPath, TotalSize, DownloadedSize, Status, CreatedAt, StartedAt, CompletedAt, ErrorMessage, Checksum, ChunkSize)
                VALUES (@Id, @BlobUrl, @LocalPath, @TotalSize, @DownloadedSize, @Status, @CreatedAt, @StartedAt, @CompletedAt, @ErrorMessage, @Checksum, @ChunkSize)";
            
            using var command = new SqliteCommand(sql, _connection);
            command.Parameters.AddWithValue("@Id", download.Id);
            command.Parameters.AddWithValue("@BlobUrl", download.BlobUrl);
            command.Parameters.AddWithValue("@LocalPath", download.LocalPath);
            command.Parameters.AddWithValue("@TotalSize", download.TotalSize);
            command.Parameters.AddWithValue("@DownloadedSize", download.DownloadedSize);
            command.Parameters.AddWithValue("@Status", (int)download.Status);
            // The round-trip format keeps full precision and the DateTimeKind marker, which
            // ReadDownloadFromReader restores through DateTimeStyles.RoundtripKind.
            command.Parameters.AddWithValue("@CreatedAt", download.CreatedAt.ToString("O"));
            // Null timestamps and strings become DBNull so the column holds SQL NULL. The object
            // cast gives both branches of the ?? one common type.
            command.Parameters.AddWithValue("@StartedAt", download.StartedAt?.ToString("O") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CompletedAt", download.CompletedAt?.ToString("O") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ErrorMessage", download.ErrorMessage ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Checksum", download.Checksum ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ChunkSize", download.ChunkSize);
            
            await command.ExecuteNonQueryAsync(cancellationToken);
            
            // Save chunks
            foreach (var chunk in download.Chunks)
            {
                // This uses the unlocked helper because the semaphore is already held here. Each
                // chunk is upserted by its index, and an empty Chunks list writes no chunk rows.
                await SaveChunkInternalAsync(download.Id, chunk, cancellationToken);
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    public async Task<DownloadItem?> GetDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // Id is the primary key, so at most one row matches.
            var sql = "SELECT * FROM Downloads WHERE Id = @Id";
            
            using var command = new SqliteCommand(sql, _connection);
            command.Parameters.AddWithValue("@Id", downloadId);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            // An unknown id yields null rather than an exception, and the finally block still
            // releases the lock.
            if (!await reader.ReadAsync(cancellationToken))
                return null;
            
            var download = ReadDownloadFromReader(reader);
            // The chunk query runs on the same connection while this reader is still open. Its
            // rows are copied into a list ordered by ChunkIndex.
            download.Chunks = (await GetChunksInternalAsync(downloadId, cancellationToken)).ToList();
            
            return download;
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    public async Task<IEnumerable<DownloadItem>> GetAllDownloadsAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var downloads = new List<DownloadItem>();
            // CreatedAt is text, so this sorts by string comparison of the round-trip values. That
            // follows time order, newest first, while the stored values share one DateTimeKind.
            var sql = "SELECT * FROM Downloads ORDER BY CreatedAt DESC";
            
            using var command = new SqliteCommand(sql, _connection);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            while (await reader.ReadAsync(cancellationToken))
            {
                var download = ReadDownloadFromReader(reader);
                // Each download runs its own chunk query, so N downloads cost N+1 queries, all
                // under a single hold of the semaphore.
                download.Chunks = (await GetChunksInternalAsync(download.Id, cancellationToken)).ToList();
                downloads.Add(download);
            }
            
            return downloads;
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    public async Task UpdateDownloadProgressAsync(string downloadId, long downloadedSize, DownloadStatus status, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // Only DownloadedSize and Status change; timestamps, error text and chunk rows keep
            // their stored values. An unknown id matches no row, and the call completes without
            // error.
            var sql = "UPDATE Downloads SET DownloadedSize = @DownloadedSize, Status = @Status WHERE Id = @Id";
            
            using var command = new SqliteCommand(sql, _connection);
            command.Parameters.AddWithValue("@DownloadedSize", downloadedSize);
            command.Parameters.AddWithValue("@Status", (int)status);
            command.Parameters.AddWithValue("@Id", downloadId);
            
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    /// <summary>
    /// This is the locked counterpart of SaveChunkInternalAsync for callers that do not already
    /// hold the semaphore. It performs the same upsert on (DownloadId, ChunkIndex).
    /// </summary>
    public async Task SaveChunkAsync(string downloadId, ChunkInfo chunk, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var sql = @"
                INSERT OR REPLACE INTO Chunks 
                (DownloadId, ChunkIndex, StartByte, EndByte, IsCompleted, Checksum, CompletedAt)
                VALUES (@DownloadId, @ChunkIndex, @StartByte, @EndByte, @IsCompleted, @Checksum, @CompletedAt)";
            
            using var command = new SqliteCommand(sql, _connection);
            command.Parameters.AddWithValue("@DownloadId", downloadId);
            command.Parameters.AddWithValue("@ChunkIndex", chunk.Index);
            command.Parameters.AddWithValue("@StartByte", chunk.StartByte);
            command.Parameters.AddWithValue("@EndByte", chunk.EndByte);
            // SQLite has no boolean type, so the flag is stored as 1 or 0.
            command.Parameters.AddWithValue("@IsCompleted", chunk.IsCompleted ? 1 : 0);
            command.Parameters.AddWithValue("@Checksum", chunk.Checksum ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CompletedAt", chunk.CompletedAt?.ToString("O") ?? (object)DBNull.Value);
            
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    /// <summary>
    /// This is the locked version of GetChunksInternalAsync. An id with no chunk rows returns an
    /// empty list.
    /// </summary>
    public async Task<IEnumerable<ChunkInfo>> GetChunksAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var chunks = new List<ChunkInfo>();
            var sql = "SELECT * FROM Chunks WHERE DownloadId = @DownloadId ORDER BY ChunkIndex";
            
            using var command = new SqliteCommand(sql, _connection);
            command.Parameters.AddWithValue("@DownloadId", downloadId);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            // Ordinals are resolved once before the loop instead of per row. Looking them up by
            // name keeps the mapping independent of the column order that SELECT * returns.
            var chunkIndexOrdinal = reader.GetOrdinal("ChunkIndex");
            var startByteOrdinal = reader.GetOrdinal("StartByte");
            var endByteOrdinal = reader.GetOrdinal("EndByte");
            var isCompletedOrdinal = reader.GetOrdinal("IsCompleted");
            var checksumOrdinal = reader.GetOrdinal("Checksum");
            var completedAtOrdinal = reader.GetOrdinal("CompletedAt");
            
            while (await reader.ReadAsync(cancellationToken))
            {
                // Only a stored 1 reads as completed, and any other integer reads as false.
                // CompletedAt is parsed with the invariant culture and RoundtripKind to undo the
                // "O" formatting used on save.
                chunks.Add(new ChunkInfo
                {
                    Index = reader.GetInt32(chunkIndexOrdinal),
                    StartByte = reader.GetInt64(startByteOrdinal),
                    EndByte = reader.GetInt64(endByteOrdinal),
                    IsCompleted = reader.GetInt32(isCompletedOrdinal) == 1,
                    Checksum = reader.IsDBNull(checksumOrdinal) ? null : reader.GetString(checksumOrdinal),
                    CompletedAt = reader.IsDBNull(completedAtOrdinal) ? null : DateTime.Parse(reader.GetString(completedAtOrdinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                });
            }
            
            return chunks;
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    /// <summary>
    /// Only the Downloads row is deleted here. Chunks rows depend on the ON DELETE CASCADE in the
    /// schema, which SQLite applies only while foreign key enforcement is on for the connection.
    /// </summary>
    public async Task DeleteDownloadAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var sql = "DELETE FROM Downloads WHERE Id = @Id";
            
            using var command = new SqliteCommand(sql, _connection);
            command.Parameters.AddWithValue("@Id", downloadId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }
    
    /// <summary>
    /// Takes no lock, so it must be called only by a method that already holds the semaphore. It
    /// reads the same rows, in the same ChunkIndex order, as GetChunksAsync.
    /// </summary>
    private async Task<IEnumerable<ChunkInfo>> GetChunksInternalAsync(string downloadId, CancellationToken cancellationToken = default)
    {
        var chunks = new List<ChunkInfo>();
        var sql = "SELECT * FROM Chunks WHERE DownloadId = @DownloadId ORDER BY ChunkIndex";
        
        using var command = new SqliteCommand(sql, _connection);
        command.Parameters.AddWithValue("@DownloadId", downloadId);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        
        var chunkIndexOrdinal = reader.GetOrdinal("ChunkIndex");
        var startByteOrdinal = reader.GetOrdinal("StartByte");
        var endByteOrdinal = reader.GetOrdinal("EndByte");
        var isCompletedOrdinal = reader.GetOrdinal("IsCompleted");
        var checksumOrdinal = reader.GetOrdinal("Checksum");
        var completedAtOrdinal = reader.GetOrdinal("CompletedAt");
        
        while (await reader.ReadAsync(cancellationToken))
        {
            chunks.Add(new ChunkInfo
            {
                Index = reader.GetInt32(chunkIndexOrdinal),
                StartByte = reader.GetInt64(startByteOrdinal),
                EndByte = reader.GetInt64(endByteOrdinal),
                IsCompleted = reader.GetInt32(isCompletedOrdinal) == 1,
                Checksum = reader.IsDBNull(checksumOrdinal) ? null : reader.GetString(checksumOrdinal),
                CompletedAt = reader.IsDBNull(completedAtOrdinal) ? null : DateTime.Parse(reader.GetString(completedAtOrdinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            });
        }
        
        return chunks;
    }
    
    /// <summary>
    /// This unlocked upsert runs inside SaveDownloadAsync's loop, and its caller must already hold
    /// the semaphore.
    /// </summary>
    private async Task SaveChunkInternalAsync(string downloadId, ChunkInfo chunk, CancellationToken cancellationToken = default)
    {
        var sql = @"
            INSERT OR REPLACE INTO Chunks 
            (DownloadId, ChunkIndex, StartByte, EndByte, IsCompleted, Checksum, CompletedAt)
            VALUES (@DownloadId, @ChunkIndex, @StartByte, @EndByte, @IsCompleted, @Checksum, @CompletedAt)";
        
        using var command = new SqliteCommand(sql, _connection);
        command.Parameters.AddWithValue("@DownloadId", downloadId);
        command.Parameters.AddWithValue("@ChunkIndex", chunk.Index);
        command.Parameters.AddWithValue("@StartByte", chunk.StartByte);
        command.Parameters.AddWithValue("@EndByte", chunk.EndByte);
        command.Parameters.AddWithValue("@IsCompleted", chunk.IsCompleted ? 1 : 0);
        command.Parameters.AddWithValue("@Checksum", chunk.Checksum ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@CompletedAt", chunk.CompletedAt?.ToString("O") ?? (object)DBNull.Value);
        
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    
    /// <summary>
    /// Maps only the current row without advancing the reader, and leaves Chunks at its
    /// DownloadItem default for the caller to fill. Status is cast straight from the stored
    /// integer, so a number with no matching DownloadStatus member is not rejected here.
    /// </summary>
    private static DownloadItem ReadDownloadFromReader(SqliteDataReader reader)
    {
        var idOrdinal = reader.GetOrdinal("Id");
        var blobUrlOrdinal = reader.GetOrdinal("BlobUrl");
        var localPathOrdinal = reader.GetOrdinal("LocalPath");
        var totalSizeOrdinal = reader.GetOrdinal("TotalSize");
        var downloadedSizeOrdinal = reader.GetOrdinal("DownloadedSize");
        var statusOrdinal = reader.GetOrdinal("Status");
        var createdAtOrdinal = reader.GetOrdinal("CreatedAt");
        var startedAtOrdinal = reader.GetOrdinal("StartedAt");
        var completedAtOrdinal = reader.GetOrdinal("CompletedAt");
        var errorMessageOrdinal = reader.GetOrdinal("ErrorMessage");
        var checksumOrdinal = reader.GetOrdinal("Checksum");
        var chunkSizeOrdinal = reader.GetOrdinal("ChunkSize");
        
        return new DownloadItem
        {
            Id = reader.GetString(idOrdinal),
            BlobUrl = reader.GetString(blobUrlOrdinal),
            LocalPath = reader.GetString(localPathOrdinal),
            TotalSize = reader.GetInt64(totalSizeOrdinal),
            DownloadedSize = reader.GetInt64(downloadedSizeOrdinal),
            Status = (DownloadStatus)reader.GetInt32(statusOrdinal),
            CreatedAt = DateTime.Parse(reader.GetString(createdAtOrdinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            StartedAt = reader.IsDBNull(startedAtOrdinal) ? null : DateTime.Parse(reader.GetString(startedAtOrdinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            CompletedAt = reader.IsDBNull(completedAtOrdinal) ? null : DateTime.Parse(reader.GetString(completedAtOrdinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            ErrorMessage = reader.IsDBNull(errorMessageOrdinal) ? null : reader.GetString(errorMessageOrdinal),
            Checksum = reader.IsDBNull(checksumOrdinal) ? null : reader.GetString(checksumOrdinal),
            ChunkSize = reader.GetInt32(chunkSizeOrdinal)
        };
    }
    
    /// <summary>
    /// Disposes the connection, which closes the database, and then the semaphore. It does not wait
    /// for calls in progress, so pending operations should finish first.
    /// </summary>
    public void Dispose()
    {
        _connection?.Dispose();
        _semaphore?.Dispose();
    }
}
