/*
 * Checks that ChecksumService returns base64 MD5 text, hashing a stream from its current position
 * and a file with or without progress reports, and that validation accepts only the matching
 * value.
 */
using System.Security.Cryptography;
using System.Text;
using EvvoRo.Core.Services;

namespace EvvoRo.Tests;

public sealed class ChecksumServiceTests : IDisposable
{
    private readonly string _path = Path.GetTempFileName();
    private readonly ChecksumService _checksums = new();

    public void Dispose() => File.Delete(_path);

    [Fact]
    public async Task Checksums_are_base64_md5_from_the_streams_position()
    {
        using var stream = new MemoryStream(Encoding.ASCII.GetBytes("xxabc"));
        // Hashing must start here, so the expected value covers only the last three bytes.
        stream.Position = 2;

        Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", await _checksums.CalculateChecksumAsync(stream));
    }

    [Fact]
    public async Task File_checksum_with_progress_matches_and_ends_at_100_percent()
    {
        var content = new byte[20_000];
        Random.Shared.NextBytes(content);
        await File.WriteAllBytesAsync(_path, content);
        var reports = new List<double>();

        var checksum = await _checksums.CalculateFileChecksumWithProgressAsync(_path, new SynchronousProgress(reports.Add));

        Assert.Equal(Convert.ToBase64String(MD5.HashData(content)), checksum);
        Assert.Equal(await _checksums.CalculateFileChecksumAsync(_path), checksum);
        // The list implies 8192-byte reads: 8192 and 16384 of 20,000 bytes give 40.96 and 81.92,
        // the last 3,616 bytes give 100, and one more 100 follows.
        Assert.Equal([8192 * 100.0 / 20_000, 16384 * 100.0 / 20_000, 100, 100], reports);
        Assert.True(await _checksums.ValidateChecksumAsync(_path, checksum));
        Assert.False(await _checksums.ValidateChecksumAsync(_path, "kAFQmDzST7DWlj99KOF/cg=="));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this records each report in order before the hashing call returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
