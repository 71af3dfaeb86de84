/*
 * Checks that the license validator rejects an invented license file for all four editions and
 * throws once the file is gone. Also checks that the status colour, status visibility and
 * localization converters map values as the view expects.
 */
using System.Globalization;
using Avalonia.Media;
using EvvoRo.Core.Models;
using EvvoRo.WPF.Converters;
using EvvoRo.WPF.Services;
using VELROVIK.Codex.Calnero.License;

namespace EvvoRo.Tests;

public class LicenseAndConverterTests
{
    [Fact]
    public void Validator_refuses_a_made_up_license_file_for_every_edition()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "Calnero Server Advanced\nLicensed to: nobody\n");
        var validator = new CalneroLicenseValidator();

        foreach (CalneroLicenseBase edition in new CalneroLicenseBase[]
                 { new CalneroInternalLicense(), new CalneroInternalAdvancedLicense(), new CalneroServerLicense(), new CalneroServerAdvancedLicense() })
        {
            // Text that only names an edition is not accepted as a license for any edition.
            Assert.False(validator.ValidateLicense(path, edition));
        }
        File.Delete(path);
        // A missing file throws FileNotFoundException instead of returning false.
        Assert.Throws<FileNotFoundException>(() => validator.ValidateLicense(path, new CalneroServerLicense()));
    }

    [Fact]
    public void Status_colours_differ_and_visibility_follows_the_named_status()
    {
        var colours = new DownloadStatusToColorConverter();
        var visibility = new DownloadStatusToVisibilityConverter();
        object? Convert(Avalonia.Data.Converters.IValueConverter converter, object? value, string? parameter = null)
            => converter.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture);

        var brushes = Enum.GetValues<DownloadStatus>().Select(s => Assert.IsAssignableFrom<ISolidColorBrush>(Convert(colours, s)).Color).ToList();
        // Every DownloadStatus value converts to a solid brush, and no two statuses share a
        // colour.
        Assert.Equal(brushes.Count, brushes.Distinct().Count());
        Assert.Equal(Colors.LimeGreen, ((ISolidColorBrush)Convert(colours, DownloadStatus.Completed)!).Color);

        // The parameter names a status, and a leading "!" negates the match, so Paused with
        // "!Pending" gives true.
        Assert.Equal(true, Convert(visibility, DownloadStatus.Pending, "Pending"));
        Assert.Equal(false, Convert(visibility, DownloadStatus.InProgress, "Pending"));
        Assert.Equal(false, Convert(visibility, DownloadStatus.Pending, "!Pending"));
        Assert.Equal(true, Convert(visibility, DownloadStatus.Paused, "!Pending"));

        Assert.Equal("Estado:", Convert(LocalizationConverter.Instance, new LocalizationService("es"), "StatusLabel"));
        // An unknown key comes back unchanged as the displayed text.
        Assert.Equal("NoSuchKey", Convert(LocalizationConverter.Instance, new LocalizationService("en"), "NoSuchKey"));
    }
}
