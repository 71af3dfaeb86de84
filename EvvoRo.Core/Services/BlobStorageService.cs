using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using Microsoft.Extensions.Logging;

namespace EvvoRo.Core.Services;

/// <summary>
/// Builds every blob client read by URL alone from one shared options object and transport, so
/// those calls share a single connection pool capped at 10 connections per server.
/// </summary>
public class BlobStorageService : IBlobStorageService
{
    private readonly BlobServiceClient? _blobServiceClient;
    private readonly ILogger<BlobStorageService> _logger;
    private readonly DownloadConfiguration _configuration;
    
    // Performance optimization: Reuse HttpClient and BlobClientOptions
    private readonly HttpClient _sharedHttpClient;
    private readonly BlobClientOptions _sharedClientOptions;

    public BlobStorageService(BlobServiceClient? blobServiceClient, ILogger<BlobStorageService> logger, DownloadConfiguration configuration)
    {
        _blobServiceClient = blobServiceClient;
        _logger = logger;
        _configuration = configuration;
        
        // Shared HttpClient with optimized settings for HTTP/2 and connection pooling
        var httpHandler = new SocketsHttpHandler
        {
            ConnectTimeout = _configuration.ConnectionTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            KeepAlivePingDelay = TimeSpan.FromSeconds(60),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(30),
            ResponseDrainTimeout = TimeSpan.FromSeconds(30),
            MaxConnectionsPerServer = 10
        };
        
        // The handler is owned by this client and disposed with it.
        _sharedHttpClient = new HttpClient(httpHandler, disposeHandler: true);
        // This timeout bounds a whole request, so a chunk that cannot finish within
        // ChunkDownloadTimeout fails even while bytes are still arriving.
        _sharedHttpClient.Timeout = _configuration.ChunkDownloadTimeout; // Use configuration value
        _sharedHttpClient.DefaultRequestHeaders.Add("User-Agent", "EvvoRo/2.0");
        
        // Configure shared BlobClientOptions for optimal performance with configurable timeouts
        _sharedClientOptions = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2025_11_05)
        {
            Retry = 
            {
                MaxRetries = 3, // Reduced from default 5 for faster failures
                Mode = RetryMode.Exponential,
                Delay = TimeSpan.FromSeconds(2),
                MaxDelay = TimeSpan.FromSeconds(60),
                NetworkTimeout = _configuration.ChunkDownloadTimeout // Use configuration value
            },
            Transport = new Azure.Core.Pipeline.HttpClientTransport(_sharedHttpClient)
        };
        
        _logger.LogInformation("BlobStorageService initialized with {ChunkTimeout}s chunk timeout, {ConnTimeout}s connection timeout",
            _configuration.ChunkDownloadTimeout.TotalSeconds, _configuration.ConnectionTimeout.TotalSeconds);
    }

    /// <summary>
    /// Rethrows after logging, unlike the MD5 and existence checks, so a caller never gets a size
    /// for a blob that could not be read.
    /// </summary>
    public async Task<long> GetBlobSizeAsync(string blobUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Retrieving blob size for URL: {BlobUrl}", RedactUrl(blobUrl));
            
            var startTime = DateTime.UtcNow;
            var blobClient = CreateBlobClient(blobUrl);
            var propertiesResponse = await blobClient.GetPropertiesAsync(cancellationToken: cancellationToken);
            
            var duration = DateTime.UtcNow - startTime;
            _logger.LogInformation("Retrieved blob size: {Size} bytes ({SizeMB:F2} MB) in {Duration:F2}s", 
                propertiesResponse.Value.ContentLength, 
                propertiesResponse.Value.ContentLength / (1024.0 * 1024.0),
                duration.TotalSeconds);
            return propertiesResponse.Value.ContentLength;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get blob size for URL: {BlobUrl}. ErrorType: {ErrorType}. ErrorMessage: {ErrorMessage}", 
                RedactUrl(blobUrl), ex.GetType().Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns the stored Content-MD5 as base64 so it compares directly with ChecksumService
    /// output; null means no hash was published or the lookup failed, and the caller should skip
    /// verification.
    /// </summary>
    public async Task<string?> GetBlobMD5Async(string blobUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = CreateBlobClient(blobUrl);
            
            var propertiesResponse = await blobClient.GetPropertiesAsync(cancellationToken: cancellationToken);
            
            // A blob uploaded without a hash reports an empty or null ContentHash; both cases
            // count as no hash.
            if (propertiesResponse.Value.ContentHash != null && propertiesResponse.Value.ContentHash.Length > 0)
            {
                return Convert.ToBase64String(propertiesResponse.Value.ContentHash);
            }
            else
            {
                _logger.LogInformation("Content-MD5 not available for blob: {BlobUrl}", RedactUrl(blobUrl));
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get blob MD5 for URL: {BlobUrl}", RedactUrl(blobUrl));
            // Every failure, including cancellation, is swallowed here and comes back as null.
            return null; // MD5 validation is optional
        }
    }

    /// <summary>
    /// endByte is inclusive: startByte 0 and endByte 1048575 request 1048576 bytes.
    /// </summary>
    public async Task<Stream> DownloadChunkAsync(string blobUrl, long startByte, long endByte, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = CreateBlobClient(blobUrl);
            
            var downloadOptions = new BlobDownloadOptions
            {
                Range = new HttpRange(startByte, endByte - startByte + 1)
            };
            
            // Buffers the whole range in memory, so memory use per call grows with the chunk size.
            var downloadResponse = await blobClient.DownloadContentAsync(downloadOptions, cancellationToken);
            
            // Convert to stream for consistent handling
            return new MemoryStream(downloadResponse.Value.Content.ToArray());
        }
        catch (OperationCanceledException)
        {
            // Expected during pause/cancel - don't log as error
            _logger.LogDebug("Chunk download cancelled for {BlobUrl}, range: {StartByte}-{EndByte} (paused/cancelled)", RedactUrl(blobUrl), startByte, endByte);
            throw; // Re-throw to propagate cancellation
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download chunk from {BlobUrl}, range: {StartByte}-{EndByte}", RedactUrl(blobUrl), startByte, endByte);
            throw;
        }
    }

    /// <summary>
    /// Any failure, including an auth error or cancellation, reads as false, so false does not
    /// prove the blob is absent.
    /// </summary>
    public async Task<bool> ValidateBlobAsync(string blobUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var blobClient = CreateBlobClient(blobUrl);
            
            var existsResponse = await blobClient.ExistsAsync(cancellationToken);
            return existsResponse.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate blob existence for URL: {BlobUrl}", RedactUrl(blobUrl));
            return false;
        }
    }

    /// <summary>
    /// A blob in the account of _blobServiceClient goes through that client and its credentials;
    /// any other blob is read by its URL alone, so credentials must travel in the URL itself, for
    /// example a SAS query string.
    /// </summary>
    private BlobClient CreateBlobClient(string blobUrl)
    {
        // Performance optimization: Reuse shared BlobClientOptions to enable connection pooling
        var uri = new Uri(blobUrl);
        var blobUri = new BlobUriBuilder(uri);
        if (_blobServiceClient != null && blobUri.AccountName == _blobServiceClient.AccountName)
        {
            return _blobServiceClient.GetBlobContainerClient(blobUri.BlobContainerName).GetBlobClient(blobUri.BlobName);
        }
        
        return new BlobClient(uri, _sharedClientOptions);
    }

    // Strips the query string so access tokens are not written to logs
    private static string? RedactUrl(string? blobUrl)
    {
        // Null input gives -1 and returns null unchanged.
        var queryIndex = blobUrl?.IndexOf('?') ?? -1;
        return queryIndex >= 0 ? blobUrl!.Substring(0, queryIndex) : blobUrl;
    }
}
