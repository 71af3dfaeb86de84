/*
 * Drives the main window and its view model on Avalonia's headless platform with the real services
 * and Azurite. The tests check the downloads list, language switching, edition selection, the
 * license gate on the Start command, and pausing and removing rows. Tests pump the UI thread with
 * Dispatcher.UIThread.RunJobs, directly or through WaitUntilAsync, so queued updates are applied
 * before asserting.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using EvvoRo.WPF.ViewModels;
using EvvoRo.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace EvvoRo.Tests;

[Collection("Azurite")]
public sealed class MainWindowTests : IDisposable
{
    private readonly AzuriteFixture _azurite;
    private readonly string _directory = Directory.CreateTempSubdirectory("evvoro-").FullName;
    private readonly ServiceProvider _services;
    private readonly MainWindowViewModel _viewModel;
    private readonly IDownloadService _downloads;

    public MainWindowTests(AzuriteFixture azurite)
    {
        _azurite = azurite;
        // The license path points into the temp directory, where no file exists unless a test
        // writes one.
        _services = AzuriteFixture.BuildServices(_directory, ("License:FilePath", Path.Combine(_directory, "license.lic")));
        _viewModel = _services.GetRequiredService<MainWindowViewModel>();
        _downloads = _services.GetRequiredService<IDownloadService>();
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [AvaloniaFact]
    public async Task Window_shows_earlier_downloads_and_localized_text_in_the_chosen_language()
    {
        var repository = _services.GetRequiredService<IStateRepository>();
        // Saved straight to the repository as downloads left from an earlier run;
        // LoadDownloadsAsync reads them back.
        await repository.SaveDownloadAsync(new DownloadItem { Id = "a", LocalPath = "/d/earlier.exe", BlobUrl = "u", Status = DownloadStatus.Paused, CreatedAt = DateTime.UtcNow });
        await repository.SaveDownloadAsync(new DownloadItem { Id = "b", LocalPath = "/d/other.exe", BlobUrl = "u", Status = DownloadStatus.Pending, CreatedAt = DateTime.UtcNow });
        await _viewModel.LoadDownloadsAsync();

        var window = new MainWindow(_viewModel);
        window.Show();
        // Runs queued UI jobs so layout and bindings are applied before the visual tree is
        // searched.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Codex 365 Downloader", window.Title);
        Assert.Contains("Start download", Texts(window));
        Assert.Contains("earlier.exe", Texts(window));
        // Of the Paused and Pending rows, only one counts as active.
        Assert.Equal((2, 1), (_viewModel.Downloads.Count, _viewModel.ActiveDownloadsCount));

        // Picking Español switches the title and the bound texts of the open window.
        _viewModel.SelectedLanguageItem = _viewModel.AvailableLanguages.Single(l => l.Name == "Español");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Descargador Codex 365", window.Title);
        Assert.Contains("Iniciar descarga", Texts(window));
        Assert.DoesNotContain("Start download", Texts(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Choosing_an_edition_shows_its_url_file_name_and_size()
    {
        await _azurite.UploadAsync("CalneroServerSetup.exe", new byte[12_345]);

        _viewModel.selected_Calnero_Version_Index = _viewModel.codex_365_versions.IndexOf("Calnero Server");
        // The size label fills in after the selection rather than at once, so the test polls until
        // it is non-empty.
        await WaitUntilAsync(() => _viewModel.label_priduct_filesize != string.Empty);

        Assert.Equal(_azurite.Container.GetBlobClient("CalneroServerSetup.exe").Uri.ToString(), _viewModel.BlobUrl);
        Assert.Equal("CalneroServerSetup.exe", _viewModel.label_product_fileinstaller);
        // 12,345 / 1,024 = 12.06, shown with one decimal as 12.1 KB.
        Assert.Equal("12.1 KB", _viewModel.label_priduct_filesize);
        // The default save path is the installer's file name inside a Downloads folder.
        Assert.Equal(Path.Combine("Downloads", "CalneroServerSetup.exe"), Path.GetRelativePath(Path.GetDirectoryName(Path.GetDirectoryName(_viewModel.LocalPath))!, _viewModel.LocalPath));

        await _azurite.Container.DeleteBlobIfExistsAsync("CalneroInternalSetup.exe");
        _viewModel.selected_Calnero_Version_Index = _viewModel.codex_365_versions.IndexOf("Calnero Internal");
        await WaitUntilAsync(() => _viewModel.label_priduct_filesize != string.Empty);
        // With the blob gone the size cannot be read, and the label says so instead of staying
        // empty.
        Assert.Equal("Size unavailable", _viewModel.label_priduct_filesize);
    }

    [AvaloniaFact]
    public async Task Start_with_an_empty_save_path_starts_nothing()
    {
        await _azurite.UploadAsync("CalneroInternalSetup.exe", new byte[100]);
        _viewModel.selected_Calnero_Version_Index = 0;
        _viewModel.LocalPath = "";

        await _viewModel.StartDownloadCommand.ExecuteAsync(null);

        // Some message is set, whatever its wording, and no download is recorded.
        Assert.NotEqual(string.Empty, _viewModel.StatusMessage);
        Assert.Empty(await _downloads.GetAllDownloadsAsync());
    }

    [AvaloniaFact]
    public async Task Start_without_a_valid_license_refuses_and_downloads_nothing()
    {
        await _azurite.UploadAsync("CalneroServerAdvancedSetup.exe", new byte[100]);
        _viewModel.selected_Calnero_Version_Index = 3;
        _viewModel.LocalPath = Path.Combine(_directory, "setup.exe");

        await _viewModel.StartDownloadCommand.ExecuteAsync(null);
        Assert.Contains("not licensed", _viewModel.StatusMessage);

        await File.WriteAllTextAsync(Path.Combine(_directory, "license.lic"), "made-up license");
        _viewModel.StatusMessage = "";
        await _viewModel.StartDownloadCommand.ExecuteAsync(null);
        // A file that exists but holds invented text is refused in the same way as no file.
        Assert.Contains("not licensed", _viewModel.StatusMessage);

        // Gives any stray background work time to surface before asserting that nothing was added
        // or written.
        await Task.Delay(200);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(_viewModel.Downloads);
        Assert.Empty(await _downloads.GetAllDownloadsAsync());
        Assert.False(File.Exists(_viewModel.LocalPath));
    }

    [AvaloniaFact]
    public async Task Download_started_behind_the_license_check_appears_and_completes()
    {
        var content = AzuriteFixture.RandomBytes(100_000);
        var url = await _azurite.UploadAsync("complete.exe", content);
        var path = Path.Combine(_directory, "complete.exe");

        // Started through the service rather than the Start command, so no license check runs, yet
        // the view model still shows the row.
        var id = await _downloads.StartDownloadAsync(url, path);
        await WaitUntilAsync(() => _viewModel.Downloads.Any(d => d.Id == id && d.Status == DownloadStatus.Completed));

        var row = _viewModel.Downloads.Single();
        Assert.Equal(("complete.exe", 100.0), (row.FileName, row.ProgressPercentage));
        Assert.Equal(0, _viewModel.ActiveDownloadsCount);
        Assert.Equal("complete.exe downloaded and verified", _viewModel.StatusMessage);
        Assert.Equal(content, await File.ReadAllBytesAsync(path));
    }

    [AvaloniaFact]
    public async Task Pause_and_remove_from_a_row()
    {
        // 3,000,000 bytes make 184 chunks of 16 KiB, enough for the download to still be running
        // when paused.
        var url = await _azurite.UploadAsync("large.exe", AzuriteFixture.RandomBytes(3_000_000));
        var path = Path.Combine(_directory, "large.exe");
        var id = await _downloads.StartDownloadAsync(url, path);
        await WaitUntilAsync(() => _viewModel.Downloads.Any(d => d.Id == id && d.CanPause));
        var row = _viewModel.Downloads.Single();
        var busy = new List<string>();
        row.PropertyChanged += (_, e) =>
        {
            // Records each change of the two busy flags, so the order in which they turn on and
            // off can be checked.
            if (e.PropertyName is nameof(row.IsPausing) or nameof(row.IsRemoving)) busy.Add($"{e.PropertyName}={row.IsPausing || row.IsRemoving}");
        };

        await _viewModel.PauseDownloadCommand.ExecuteAsync(row);
        await WaitUntilAsync(() => row.Status == DownloadStatus.Paused);
        Assert.True(row.CanResume && row.CanRemove);
        Assert.Equal(DownloadStatus.Paused, (await _downloads.GetDownloadAsync(id))!.Status);

        await _viewModel.RemoveDownloadCommand.ExecuteAsync(row);

        // Each command sets its row's flag while it runs and clears it afterwards, one command
        // after the other.
        Assert.Equal(["IsPausing=True", "IsPausing=False", "IsRemoving=True", "IsRemoving=False"], busy);
        Assert.Empty(_viewModel.Downloads);
        Assert.Null(await _downloads.GetDownloadAsync(id));
        Assert.False(File.Exists(path));
    }

    private static List<string?> Texts(Window window)
        => window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    /// <summary>
    /// Polls every 20 ms and runs UI jobs between checks, failing the test after 30 seconds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
