namespace EvvoRo.Core.Models;

/// <summary>
/// EndByte is inclusive, as IBlobStorageService.DownloadChunkAsync takes it.
/// </summary>
public class ChunkInfo
{
    public int Index { get; set; }
    public long StartByte { get; set; }
    public long EndByte { get; set; }
    public bool IsCompleted { get; set; }
    public string? Checksum { get; set; }
    public DateTime? CompletedAt { get; set; }
}
