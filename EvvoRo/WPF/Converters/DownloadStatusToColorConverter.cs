/*
 * Gives the brush for a DownloadStatus, one colour per status. Pending, null and any other value
 * get LightGray. Only one-way binding works, because ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using EvvoRo.Core.Models;

namespace EvvoRo.WPF.Converters;

public class DownloadStatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        DownloadStatus.InProgress => Brushes.DodgerBlue,
        DownloadStatus.Paused => Brushes.Orange,
        DownloadStatus.Retrying => Brushes.Gold,
        DownloadStatus.Completed => Brushes.LimeGreen,
        DownloadStatus.Failed => Brushes.Red,
        DownloadStatus.Cancelled => Brushes.DarkGray,
        _ => Brushes.LightGray
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
