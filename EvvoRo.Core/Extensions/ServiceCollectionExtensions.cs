/*
 * Registers the download pipeline's services as singletons, all driven by a single bound
 * DownloadConfiguration instance. That instance supplies the blob client's network timeout, the
 * SQLite database path and the circuit breaker settings. A BlobServiceClient is built from a
 * connection string or an account URL, or is not registered at all.
 */
using Azure.Identity;
using Azure.Storage.Blobs;
using EvvoRo.Core.Data;
using EvvoRo.Core.Interfaces;
using EvvoRo.Core.Models;
using EvvoRo.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EvvoRo.Core.Extensions;

// <summary>
// Extensiones para configurar los servicios de DI
// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDownloadServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Configurar opciones
        var downloadConfig = new DownloadConfiguration();
        // Bind fills only the keys that are present, so a missing section leaves the class
        // defaults in place.
        configuration.GetSection("DownloadConfiguration").Bind(downloadConfig);
        services.AddSingleton(downloadConfig);

        // Configurar Azure Blob Storage Client con retry policy
        var connectionString = configuration.GetConnectionString("AzureStorage");
        var accountUrl = configuration["AzureStorage:AccountUrl"];

        BlobServiceClient? blobServiceClient = null;

        // This must come after binding because NetworkTimeout reads the bound
        // ChunkDownloadTimeout. Retries are exponential, starting at 2 seconds and capped at 60,
        // with at most 3 retries.
        var clientOptions = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2025_11_05)
        {
            Retry =
            {
                MaxRetries = 3,
                Mode = Azure.Core.RetryMode.Exponential,
                Delay = TimeSpan.FromSeconds(2),
                MaxDelay = TimeSpan.FromSeconds(60),
                NetworkTimeout = downloadConfig.ChunkDownloadTimeout
            }
        };

        // A non-empty connection string wins, and the account URL is only used when it is null or
        // empty.
        if (!string.IsNullOrEmpty(connectionString))
        {
            // Preferir connection string si está configurada (acceso directo)
            blobServiceClient = new BlobServiceClient(connectionString, clientOptions);
        }
        else if (!string.IsNullOrEmpty(accountUrl))
        {
            // Fallback a credenciales de Azure (p. ej. Managed Identity)
            var credential = new DefaultAzureCredential(false);
            // new Uri throws on a malformed AccountUrl, which fails registration itself.
            blobServiceClient = new BlobServiceClient(
                new Uri(accountUrl),
                credential,
                clientOptions);
        }

        // When neither setting is present, no client is registered.
        if (blobServiceClient != null)
        {
            services.AddSingleton(blobServiceClient);
        }

        // Registro de servicios core
        var dbConnectionString = $"Data Source={downloadConfig.DatabasePath}";
        services.AddSingleton<IStateRepository>(sp => new SqliteStateRepository(
            dbConnectionString,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SqliteStateRepository>>()));

        // GetService returns null when no client was registered, so BlobStorageService can receive
        // null here.
        services.AddSingleton<IBlobStorageService>(sp => new BlobStorageService(
            sp.GetService<BlobServiceClient>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BlobStorageService>>(),
            sp.GetRequiredService<DownloadConfiguration>()));

        services.AddSingleton<IChecksumService, ChecksumService>();

        // Threshold and timeout are read from the bound configuration when the breaker is first
        // resolved.
        services.AddSingleton<ICircuitBreaker>(sp => new CircuitBreaker(
            downloadConfig.CircuitBreakerFailureThreshold,
            downloadConfig.CircuitBreakerTimeout,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CircuitBreaker>>()));

        services.AddSingleton<IDownloadService, DownloadService>();

        return services;
    }
}
