using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace EvvoRo.WPF.Converters;

/// <summary>
/// True when the status is the one named in the parameter; a leading "!" negates, so "!Pending"
/// is true for every other status.
/// </summary>
public class DownloadStatusToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var name = parameter as string ?? string.Empty;
        var negate = name.StartsWith('!');
        return (value?.ToString() == name.TrimStart('!')) != negate;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
