/*
 * Starts the Avalonia application. For a classic desktop lifetime it shows a splash, reads
 * appsettings.json from the program folder, builds the services and loads the saved downloads into
 * the main view model, then swaps the splash for the main window. BuildServices assembles the
 * dependency graph.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using EvvoRo.Core.Extensions;
using EvvoRo.WPF.ViewModels;
using EvvoRo.WPF.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EvvoRo;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The startup task is not awaited, so framework initialization returns; the window
            // appears when the task finishes.
            _ = StartAsync(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The services of the program: the settings, console logging, the download library and the
    /// main window's view model.
    /// </summary>
    public static ServiceProvider BuildServices(IConfiguration configuration)
        => new ServiceCollection()
            .AddSingleton(configuration)
            .AddLogging(logging => logging.AddConsole())
            .AddDownloadServices(configuration)
            .AddSingleton<MainWindowViewModel>()
            .BuildServiceProvider();

    // The splash stays up while the services start and the earlier downloads load.
    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var splash = new SplashWindow();
        // Started before loading, so the two-second span runs alongside it.
        var splashShown = splash.ShowAsync(TimeSpan.FromSeconds(2));

        // Read from the program's folder rather than the working directory; optional: false makes
        // a missing file throw.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        var viewModel = BuildServices(configuration).GetRequiredService<MainWindowViewModel>();
        await viewModel.LoadDownloadsAsync();
        // The main window waits for both the load and the splash task.
        await splashShown;

        var mainWindow = new MainWindow(viewModel);
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
        // Closing the splash only after the main window is shown keeps a window open throughout.
        splash.CloseSplash();
    }
}
