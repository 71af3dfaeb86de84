/*
 * Computes MD5 digests as Base64 strings, the same form in which the blob service returns a blob's
 * Content-MD5. A digest can come from an open stream, from a whole file, or from a file read in 8
 * KB blocks while reporting percent progress. Validation recomputes a file's digest and compares
 * it with an expected string.
 */
using EvvoRo.Core.Interfaces;
using System.Security.Cryptography;

namespace EvvoRo.Core.Services;

public class ChecksumService : IChecksumService
{
    public async Task<string> CalculateChecksumAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        using var md5 = MD5.Create();
        
        // Hashes from the stream's current position to its end; the caller keeps ownership of the
        // stream, which is not disposed here.
        var hashBytes = await md5.ComputeHashAsync(stream, cancellationToken);
        
        return Convert.ToBase64String(hashBytes);
    }

    public async Task<string> CalculateFileChecksumAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var fileStream = File.OpenRead(filePath);
        return await CalculateChecksumAsync(fileStream, cancellationToken);
    }

    public async Task<string> CalculateFileChecksumWithProgressAsync(string filePath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(filePath);
        // The length is read before the file is opened and is the divisor for progress; when it is
        // zero, no reports are made inside the loop.
        var fileSize = fileInfo.Length;
        using var fileStream = File.OpenRead(filePath);
        using var md5 = MD5.Create();
        
        var buffer = new byte[8192]; // 8KB buffer for reading
        long totalBytesRead = 0;
        int bytesRead;
        
        while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            // Update the hash with the bytes we just read
            md5.TransformBlock(buffer, 0, bytesRead, null, 0);
            
            totalBytesRead += bytesRead;
            
            // Report progress
            if (progress != null && fileSize > 0)
            {
                // For a 20,000-byte file the reads are 8192, 8192 and 3616 bytes, giving reports
                // of 40.96, 81.92 and 100.
                var percentComplete = (double)totalBytesRead / fileSize * 100;
                progress.Report(percentComplete);
            }
            
            await Task.Yield();
        }
        
        // Finalize the hash
        md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Hash is set only after TransformFinalBlock runs on an empty block; an empty file still
        // gives the digest of no bytes and one report of 100.
        var hashBytes = md5.Hash!;
        
        // Final progress report
        progress?.Report(100.0);
        
        return Convert.ToBase64String(hashBytes);
    }

    public async Task<bool> ValidateChecksumAsync(string filePath, string expectedChecksum, CancellationToken cancellationToken = default)
    {
        var calculatedChecksum = await CalculateFileChecksumAsync(filePath, cancellationToken);
        
        // Base64 is case-sensitive, so two values that differ only in case are different digests.
        return string.Equals(calculatedChecksum, expectedChecksum, StringComparison.Ordinal);
    }
}
