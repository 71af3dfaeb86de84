/*
 * Drives the main window. The constructor subscribes to every IDownloadService event and posts
 * each update to the UI thread, matching rows by download id. Choosing an edition index looks up
 * its installer URL in configuration and fills in the file name, a default path and the size. The
 * start command then checks the edition's license before asking the service to download. Row
 * commands wrap the pause, resume, cancel and remove calls with a busy flag, and
 * ActiveDownloadsCount is computed, so every change that can move it raises its notification by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using EvvoRo.WPF.Services;
using Microsoft.Extensions.Configuration;
using VELROVIK.Codex.Calnero.License;

namespace EvvoRo.WPF.ViewModels;

/// <summary>
/// The main window: the edition to download, where to save it, and the downloads kept current from
/// the IDownloadService events. A download starts only when the license file validates for the
/// chosen edition.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    // Each edition with its license table; its installer URL is the setting "Editions:{name}".
    private static readonly (string Name, Func<CalneroLicenseBase> License)[] Editions =
    [
        ("Calnero Internal", () => new CalneroInternalLicense()),
        ("Calnero Internal Advanced", () => new CalneroInternalAdvancedLicense()),
        ("Calnero Server", () => new CalneroServerLicense()),
        ("Calnero Server Advanced", () => new CalneroServerAdvancedLicense())
    ];

    private readonly IDownloadService _downloadService;
    private readonly IBlobStorageService _blobStorageService;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Set by the view through SetStorageProvider; until then Browse does nothing.
    /// </summary>
    private IStorageProvider? _storageProvider;

    /// <summary>
    /// Replaced whole on a language change, so bindings passing it through LocalizationConverter
    /// re-read every text.
    /// </summary>
    [ObservableProperty]
    private LocalizationService _localizationService = new(LocalizationService.Languages[0].Code);

    [ObservableProperty]
    private LanguageItem _selectedLanguageItem = LocalizationService.Languages[0];

    [ObservableProperty]
    private string _blobUrl = string.Empty;

    [ObservableProperty]
    private string _localPath = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public MainWindowViewModel(IDownloadService downloadService, IBlobStorageService blobStorageService, IConfiguration configuration)
    {
        _downloadService = downloadService;
        _blobStorageService = blobStorageService;
        _configuration = configuration;

        // Rows are matched by id. Events for an id with no row, such as one just removed, are
        // dropped when Find returns null.
        _downloadService.DownloadStarted += (_, download) => OnUiThread(() => Downloads.Insert(0, new DownloadItemViewModel(download)));
        _downloadService.ProgressChanged += (_, progress) => OnUiThread(() => Find(progress.DownloadId)?.UpdateProgress(progress));
        _downloadService.VerificationProgressChanged += (_, progress) =>
            OnUiThread(() => StatusMessage = $"Verifying {Find(progress.DownloadId)?.FileName}: {progress.PercentageComplete:F0}%");
        // Completion and failure also set the status line from the final record.
        _downloadService.DownloadCompleted += (_, download) => OnUiThread(() =>
        {
            Find(download.Id)?.UpdateFromDownloadItem(download);
            StatusMessage = $"{Path.GetFileName(download.LocalPath)} downloaded and verified";
        });
        _downloadService.DownloadFailed += (_, download) => OnUiThread(() =>
        {
            Find(download.Id)?.UpdateFromDownloadItem(download);
            StatusMessage = $"{Path.GetFileName(download.LocalPath)} failed: {download.ErrorMessage}";
        });
        _downloadService.DownloadPaused += (_, download) => OnUiThread(() => Find(download.Id)?.UpdateFromDownloadItem(download));
        _downloadService.DownloadResumed += (_, download) => OnUiThread(() => Find(download.Id)?.UpdateFromDownloadItem(download));
        _downloadService.DownloadCancelled += (_, download) => OnUiThread(() => Find(download.Id)?.UpdateFromDownloadItem(download));
    }

    public IReadOnlyList<LanguageItem> AvailableLanguages => LocalizationService.Languages;

    public string ApplicationVersion { get; } = $"v{Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}";

    /// <summary>
    /// Same order as Editions, so the selected index picks the matching edition.
    /// </summary>
    public List<string> codex_365_versions { get; } = Editions.Select(e => e.Name).ToList();

    /// <summary>
    /// -1 means no edition is chosen.
    /// </summary>
    private int _selectedCalneroVersionIndex = -1;
    public int selected_Calnero_Version_Index
    {
        get => _selectedCalneroVersionIndex;
        set
        {
            // SetProperty returns true only on a real change, so picking the same edition again
            // does no lookup, and -1 skips it.
            if (SetProperty(ref _selectedCalneroVersionIndex, value) && value >= 0)
            {
                // Not awaited; ShowEditionAsync reports its own errors in the status line.
                _ = ShowEditionAsync(Editions[value].Name);
            }
        }
    }

    private string _labelProductFileInstaller = string.Empty;
    public string label_product_fileinstaller
    {
        get => _labelProductFileInstaller;
        set => SetProperty(ref _labelProductFileInstaller, value);
    }

    private string _labelProductFileSize = string.Empty;
    public string label_priduct_filesize
    {
        get => _labelProductFileSize;
        set => SetProperty(ref _labelProductFileSize, value);
    }

    public ObservableCollection<DownloadItemViewModel> Downloads { get; } = new();

    /// <summary>
    /// Pending, InProgress and Retrying count as active.
    /// </summary>
    public int ActiveDownloadsCount => Downloads.Count(d =>
        d.Status is DownloadStatus.Pending or DownloadStatus.InProgress or DownloadStatus.Retrying);

    public void SetStorageProvider(IStorageProvider storageProvider) => _storageProvider = storageProvider;

    /// <summary>
    /// Shows the downloads kept from earlier runs.
    /// </summary>
    public async Task LoadDownloadsAsync()
    {
        // Rows keep the repository's order; downloads started later are inserted on top.
        foreach (var download in await _downloadService.GetAllDownloadsAsync())
        {
            Downloads.Add(new DownloadItemViewModel(download));
        }
        OnPropertyChanged(nameof(ActiveDownloadsCount));
    }

    partial void OnSelectedLanguageItemChanged(LanguageItem value) => LocalizationService = new LocalizationService(value.Code);

    private async Task ShowEditionAsync(string edition)
    {
        // A missing setting gives an empty URL, on which new Uri throws, so the size shows "Size
        // unavailable" and the status line says why.
        BlobUrl = _configuration[$"Editions:{edition}"] ?? string.Empty;
        // Cleared first, so a failed lookup does not leave the previous edition's size on screen.
        label_priduct_filesize = string.Empty;
        try
        {
            // AbsolutePath leaves out the query, so a URL whose path ends in /setup.exe, followed
            // by a query, gives setup.exe.
            label_product_fileinstaller = Path.GetFileName(new Uri(BlobUrl).AbsolutePath);
            // The default target is the Downloads folder in the user profile; Browse can change
            // it.
            LocalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", label_product_fileinstaller);
            label_priduct_filesize = DownloadItemViewModel.FormatBytes(await _blobStorageService.GetBlobSizeAsync(BlobUrl));
        }
        catch (Exception ex)
        {
            label_priduct_filesize = "Size unavailable";
            StatusMessage = $"Cannot read the installer of {edition}: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        if (_storageProvider == null) return;

        var file = await _storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = label_product_fileinstaller,
            ShowOverwritePrompt = true
        });
        if (file != null)
        {
            // Falls back to the URI's local path when the provider gives no local path.
            LocalPath = file.TryGetLocalPath() ?? file.Path.LocalPath;
        }
    }

    [RelayCommand]
    private async Task StartDownloadAsync()
    {
        if (string.IsNullOrWhiteSpace(BlobUrl) || string.IsNullOrWhiteSpace(LocalPath))
        {
            StatusMessage = "Choose an edition and where to save it first.";
            return;
        }

        // The license is checked against a fresh license object made by the chosen edition's
        // factory.
        var edition = Editions[selected_Calnero_Version_Index];
        if (!IsLicensed(edition.License()))
        {
            StatusMessage = $"{edition.Name} is not licensed: no valid license file for it.";
            return;
        }

        try
        {
            // Errors such as a blob that fails validation come back as exceptions and are shown in
            // the status line.
            await _downloadService.StartDownloadAsync(BlobUrl, LocalPath);
            StatusMessage = $"Downloading {label_product_fileinstaller}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"The download could not start: {ex.Message}";
        }
    }

    // A missing or unreadable license file counts as no license.
    private bool IsLicensed(CalneroLicenseBase license)
    {
        try
        {
            return new CalneroLicenseValidator().ValidateLicense(_configuration["License:FilePath"]!, license);
        }
        catch (Exception)
        {
            return false;
        }
    }

    [RelayCommand]
    private Task PauseDownloadAsync(DownloadItemViewModel item)
        => RunOnRowAsync(item, busy => item.IsPausing = busy, () => _downloadService.PauseDownloadAsync(item.Id));

    [RelayCommand]
    private Task ResumeDownloadAsync(DownloadItemViewModel item)
        => RunOnRowAsync(item, busy => item.IsResuming = busy, () => _downloadService.ResumeDownloadAsync(item.Id));

    [RelayCommand]
    private Task CancelDownloadAsync(DownloadItemViewModel item)
        => RunOnRowAsync(item, busy => item.IsCancelling = busy, () => _downloadService.CancelDownloadAsync(item.Id));

    [RelayCommand]
    private Task RemoveDownloadAsync(DownloadItemViewModel item)
        => RunOnRowAsync(item, busy => item.IsRemoving = busy, async () =>
        {
            await _downloadService.DeleteDownloadAsync(item.Id);
            // The row is removed only after the service delete succeeds; on an error it stays and
            // the message is shown.
            Downloads.Remove(item);
        });

    // The row shows its "…ing" message while the call runs.
    private async Task RunOnRowAsync(DownloadItemViewModel item, Action<bool> setBusy, Func<Task> call)
    {
        setBusy(true);
        try
        {
            await call();
        }
        catch (Exception ex)
        {
            StatusMessage = $"{item.FileName}: {ex.Message}";
        }
        finally
        {
            // Cleared in finally, so the flag resets even when the call throws, and the active
            // count is refreshed.
            setBusy(false);
            OnPropertyChanged(nameof(ActiveDownloadsCount));
        }
    }

    /// <summary>
    /// Returns the first row with that id, or null.
    /// </summary>
    private DownloadItemViewModel? Find(string downloadId) => Downloads.FirstOrDefault(d => d.Id == downloadId);

    // The service raises its events from the transfer's threads.
    private void OnUiThread(Action update) => Dispatcher.UIThread.Post(() =>
    {
        update();
        OnPropertyChanged(nameof(ActiveDownloadsCount));
    });
}
