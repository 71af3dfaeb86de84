/*
 * Holds one download as bindable state for a WPF list row. It is filled from a DownloadItem at
 * construction or on a full refresh, and from DownloadProgress snapshots while the transfer runs.
 * Both update paths rebuild the size, speed and ETA text, so the view never formats numbers
 * itself. The four Can* flags are computed from Status and the four operation flags, so they are
 * re-announced whenever either input changes. Setting any operation flag disables every action
 * until it is cleared.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoRo.Core.Models;

namespace EvvoRo.WPF.ViewModels;

public partial class DownloadItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _blobUrl = string.Empty;

    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    private long _totalSize;

    [ObservableProperty]
    private long _downloadedSize;

    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    private DownloadStatus _status;

    [ObservableProperty]
    private string _statusText = string.Empty;

    // Operation in progress flags
    [ObservableProperty]
    private bool _isPausing = false;

    [ObservableProperty]
    private bool _isResuming = false;

    [ObservableProperty]
    private bool _isCancelling = false;

    [ObservableProperty]
    private bool _isRemoving = false;

    [ObservableProperty]
    private double _downloadSpeed;

    [ObservableProperty]
    private TimeSpan _estimatedTimeRemaining;

    [ObservableProperty]
    private string _speedFormatted = string.Empty;

    [ObservableProperty]
    private string _etaFormatted = string.Empty;

    [ObservableProperty]
    private DateTime _createdAt;

    [ObservableProperty]
    private DateTime? _startedAt;

    [ObservableProperty]
    private DateTime? _completedAt;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _totalSizeFormatted = string.Empty;

    [ObservableProperty]
    private string _downloadedSizeFormatted = string.Empty;

    // Computed properties for UI display
    public bool IsAnyOperationInProgress => IsPausing || IsResuming || IsCancelling || IsRemoving;
    /// <summary>
    /// Remove is allowed in every status except InProgress, so a paused download can be removed
    /// without cancelling it first.
    /// </summary>
    public bool CanRemove => Status != DownloadStatus.InProgress && !IsAnyOperationInProgress;
    public bool CanPause => Status == DownloadStatus.InProgress && !IsAnyOperationInProgress;
    public bool CanResume => Status == DownloadStatus.Paused && !IsAnyOperationInProgress;
    /// <summary>
    /// Cancel covers both a running and a paused download, unlike Pause and Resume, which each
    /// accept only one status.
    /// </summary>
    public bool CanCancel => (Status == DownloadStatus.InProgress || Status == DownloadStatus.Paused) && !IsAnyOperationInProgress;

    public DownloadItemViewModel(DownloadItem downloadItem)
    {
        UpdateFromDownloadItem(downloadItem);
    }

    public void UpdateFromDownloadItem(DownloadItem downloadItem)
    {
        Id = downloadItem.Id;
        // The display name comes from the local path, not the blob URL; for example C:\dl\a.zip
        // gives a.zip.
        FileName = System.IO.Path.GetFileName(downloadItem.LocalPath);
        BlobUrl = downloadItem.BlobUrl;
        LocalPath = downloadItem.LocalPath;
        TotalSize = downloadItem.TotalSize;
        DownloadedSize = downloadItem.DownloadedSize;
        ProgressPercentage = downloadItem.ProgressPercentage;
        Status = downloadItem.Status;
        // StatusText is the enum member name, for example "InProgress", with no further wording.
        StatusText = downloadItem.Status.ToString(); // Update the StatusText property for UI binding
        CreatedAt = downloadItem.CreatedAt;
        StartedAt = downloadItem.StartedAt;
        CompletedAt = downloadItem.CompletedAt;
        ErrorMessage = downloadItem.ErrorMessage;
        
        // Update formatted values
        TotalSizeFormatted = FormatBytes(TotalSize);
        DownloadedSizeFormatted = FormatBytes(DownloadedSize);
        
        // Trigger property change notifications for computed properties
        OnPropertyChanged(nameof(CanRemove));
        // The generated setters notify only the changed field, so the computed Can* properties
        // must be raised here by hand; this full refresh raises them unconditionally.
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanCancel));
    }

    /// <summary>
    /// Progress snapshots leave TotalSize and TotalSizeFormatted untouched, so those keep the
    /// values from the last UpdateFromDownloadItem.
    /// </summary>
    public void UpdateProgress(DownloadProgress progress)
    {
        DownloadedSize = progress.BytesDownloaded;
        ProgressPercentage = progress.PercentageComplete;
        // The old status is captured before it is overwritten, so the Can* notifications fire only
        // on a real transition rather than on every progress tick.
        var originalStatus = Status;
        Status = progress.Status;
        StatusText = progress.Status.ToString(); // Update the StatusText property for UI binding
        DownloadSpeed = progress.DownloadSpeedBytesPerSecond;
        EstimatedTimeRemaining = progress.EstimatedTimeRemaining;
        
        // Update formatted values
        DownloadedSizeFormatted = FormatBytes(DownloadedSize);
        // Speed is truncated to whole bytes before formatting; 1536.7 becomes 1536 and shows as
        // "1.5 KB/s".
        SpeedFormatted = FormatBytes((long)DownloadSpeed) + "/s";
        EtaFormatted = FormatTimeSpan(EstimatedTimeRemaining);
        
        // Trigger property change notifications for computed properties
        if (originalStatus != Status)
        {
            OnPropertyChanged(nameof(CanRemove));
            OnPropertyChanged(nameof(CanPause));
            OnPropertyChanged(nameof(CanResume));
            OnPropertyChanged(nameof(CanCancel));
        }
    }

    /// <summary>
    /// These generated hooks run after the flag changes, so IsAnyOperationInProgress and the Can*
    /// flags are reread with the new value.
    /// </summary>
    partial void OnIsPausingChanged(bool value)
    {
        NotifyOperationStateChanged();
    }

    partial void OnIsResumingChanged(bool value)
    {
        NotifyOperationStateChanged();
    }

    partial void OnIsCancellingChanged(bool value)
    {
        NotifyOperationStateChanged();
    }

    partial void OnIsRemovingChanged(bool value)
    {
        NotifyOperationStateChanged();
    }

    private void NotifyOperationStateChanged()
    {
        OnPropertyChanged(nameof(IsAnyOperationInProgress));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanCancel));
    }

    internal static string FormatBytes(long bytes)
    {
        if (bytes == 0) return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        decimal len = bytes;
        
        // The loop divides while the rounded quotient is at least 1, so a value close to the next
        // unit moves up early. For example, 600 gives 0.586, which rounds to 1 and shows "0.6 KB".
        // Decimal Math.Round rounds half to even, so 512 gives exactly 0.5, which rounds to 0 and
        // stays "512.0 B".
        while (Math.Round(len / 1024) >= 1)
        {
            len /= 1024;
            order++;
        }

        // The n1 format shows one decimal and uses the current culture's separators.
        return $"{len:n1} {sizes[order]}";
    }

    private static string FormatTimeSpan(TimeSpan timeSpan)
    {
        // A zero span is treated as having no estimate.
        if (timeSpan == TimeSpan.Zero)
            return "Unknown";
            
        // Format as days if greater than 24 hours
        if (timeSpan.TotalDays >= 1)
        {
            // The days form drops minutes and seconds; 1 day 3 h 20 m shows as "1d 3h".
            return $"{timeSpan.Days}d {timeSpan.Hours}h";
        }
        
        // Format as hours and minutes if greater than 1 hour
        if (timeSpan.TotalHours >= 1)
        {
            return $"{timeSpan.Hours}h {timeSpan.Minutes}m";
        }
        
        // Format as minutes and seconds if greater than 1 minute
        if (timeSpan.TotalMinutes >= 1)
        {
            // 90 seconds shows as "1m 30s".
            return $"{timeSpan.Minutes}m {timeSpan.Seconds}s";
        }
        
        // Otherwise format as seconds
        return $"{timeSpan.Seconds}s";
    }
}
