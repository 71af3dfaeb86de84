/*
 * Holds a fixed table of window texts in two languages and looks them up by key for
 * LocalizationConverter. Each service is bound to one language code for its whole life, and the
 * view model builds a new one when the language changes. LanguageItem pairs a code, which keys the
 * table, with the name shown in the picker.
 */
using System.Collections.Generic;

namespace EvvoRo.WPF.Services;

public record LanguageItem(string Code, string Name);

/// <summary>
/// The window's texts in one language. Switching language replaces the service, so every binding
/// that goes through LocalizationConverter renders again.
/// </summary>
public class LocalizationService
{
    /// <summary>
    /// The first entry is MainWindowViewModel's default language.
    /// </summary>
    public static IReadOnlyList<LanguageItem> Languages { get; } =
    [
        new("en", "English"),
        new("es", "Español")
    ];

    /// <summary>
    /// Both languages need the same keys; a key missing from one language shows as the key text
    /// itself.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["en"] = new()
        {
            ["ApplicationTitle"] = "Codex 365 Downloader",
            ["Language"] = "Language:",
            ["StartNewDownload"] = "New download",
            ["BlobUrl"] = "Blob URL:",
            ["BlobUrlTooltip"] = "The installer of the chosen edition",
            ["BlobUrlWatermark"] = "Choose an edition",
            ["SaveTo"] = "Save to:",
            ["SaveToWatermark"] = "Where to save the installer",
            ["SaveToTooltip"] = "The local file the installer is written to",
            ["Browse"] = "Browse...",
            ["BrowseTooltip"] = "Choose where to save the installer",
            ["StartDownload"] = "Start download",
            ["StartDownloadTooltip"] = "Check the license and start downloading",
            ["ActiveDownloads"] = "Downloads",
            ["ActiveDownloadsCount"] = "Active:",
            ["TotalDownloads"] = "Total:",
            ["StatusLabel"] = "Status:"
        },
        ["es"] = new()
        {
            ["ApplicationTitle"] = "Descargador Codex 365",
            ["Language"] = "Idioma:",
            ["StartNewDownload"] = "Nueva descarga",
            ["BlobUrl"] = "URL del blob:",
            ["BlobUrlTooltip"] = "El instalador de la edición elegida",
            ["BlobUrlWatermark"] = "Elija una edición",
            ["SaveTo"] = "Guardar en:",
            ["SaveToWatermark"] = "Dónde guardar el instalador",
            ["SaveToTooltip"] = "El archivo local en el que se escribe el instalador",
            ["Browse"] = "Examinar...",
            ["BrowseTooltip"] = "Elija dónde guardar el instalador",
            ["StartDownload"] = "Iniciar descarga",
            ["StartDownloadTooltip"] = "Comprobar la licencia e iniciar la descarga",
            ["ActiveDownloads"] = "Descargas",
            ["ActiveDownloadsCount"] = "Activas:",
            ["TotalDownloads"] = "Total:",
            ["StatusLabel"] = "Estado:"
        }
    };

    /// <summary>
    /// Language must be a code in Texts. It is not checked here, and GetString indexes Texts
    /// directly, so any other code throws KeyNotFoundException on the first lookup.
    /// </summary>
    public LocalizationService(string language)
    {
        Language = language;
    }

    public string Language { get; }

    /// <summary>
    /// An unknown key comes back as itself.
    /// </summary>
    public string GetString(string key) => Texts[Language].TryGetValue(key, out var text) ? text : key;
}
