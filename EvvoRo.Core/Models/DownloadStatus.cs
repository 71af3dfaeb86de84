/*
 * These values are stored as integers, so reordering members changes what saved rows mean.
 */
namespace EvvoRo.Core.Models;

public enum DownloadStatus
{
    Pending,
    InProgress,
    Paused,
    Retrying,
    Completed,
    Failed,
    Cancelled
}
