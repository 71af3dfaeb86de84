using System;
using System.Globalization;
using Avalonia.Data.Converters;
using EvvoRo.WPF.Services;

namespace EvvoRo.WPF.Converters;

/// <summary>
/// Gives the text for the key in the parameter from the bound LocalizationService.
/// </summary>
public class LocalizationConverter : IValueConverter
{
    public static LocalizationConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is LocalizationService localization && parameter is string key ? localization.GetString(key) : parameter;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
