using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(EvvoRo.Tests.AzuriteFixture))]

namespace EvvoRo.Tests;

/// <summary>
/// Starts Azurite (stubs/azurite.sh) for the tests that share it, and gives them the container
/// "codex365" with public blob access, which the services read by URL alone.
/// </summary>
public sealed class AzuriteFixture : IAsyncLifetime
{
    private static readonly string Script = Path.Combine(FindRoot(), "stubs", "azurite.sh");

    public BlobContainerClient Container { get; } =
        new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient("codex365");

    public async Task InitializeAsync()
    {
        RunScript("start");
        await Container.CreateIfNotExistsAsync(PublicAccessType.Blob);
    }

    public Task DisposeAsync()
    {
        RunScript("stop");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uploads the content and returns the blob's URL; a Content-MD5 given replaces the one stored.
    /// </summary>
    public async Task<string> UploadAsync(string name, byte[] content, byte[]? contentMd5 = null)
    {
        var blob = Container.GetBlobClient(name);
        await blob.UploadAsync(BinaryData.FromBytes(content), overwrite: true);
        if (contentMd5 != null)
        {
            await blob.SetHttpHeadersAsync(new BlobHttpHeaders { ContentHash = contentMd5 });
        }
        return blob.Uri.ToString();
    }

    public static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// The services as App builds them, from the program's appsettings.json with a temporary
    /// database, small chunks and the settings given.
    /// </summary>
    public static ServiceProvider BuildServices(string directory, params (string Key, string Value)[] settings)
    {
        var overrides = new Dictionary<string, string?>
        {
            ["DownloadConfiguration:DatabasePath"] = Path.Combine(directory, "downloads.db"),
            ["DownloadConfiguration:ChunkSize"] = "16384",
            ["DownloadConfiguration:MaxConcurrentChunks"] = "1",
            ["DownloadConfiguration:MaxRetryAttempts"] = "2",
            ["DownloadConfiguration:RetryDelay"] = "00:00:00.050"
        };
        foreach (var (key, value) in settings) overrides[key] = value;
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddInMemoryCollection(overrides)
            .Build();
        return App.BuildServices(configuration);
    }

    private static void RunScript(string command)
    {
        using var process = Process.Start("bash", [Script, command]);
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"stubs/azurite.sh {command} failed with exit code {process.ExitCode}");
        }
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "EvvoRo.slnx")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("EvvoRo.slnx not found above the tests");
        }
        return directory.FullName;
    }

    // The headless Avalonia platform for the [AvaloniaFact] tests, with the program's App.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

[CollectionDefinition("Azurite")]
public class AzuriteCollection : ICollectionFixture<AzuriteFixture>;
