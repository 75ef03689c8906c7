/*
 * Hosts the backup service. Main starts the host and waits for shutdown. StartAsync registers
 * every component as a singleton around one data directory, initializes the SQLite state store and
 * starts the hosted services. The data directory comes from the DataDirectory setting, or else
 * from a folder under the common application data folder. state.db, the snapshots and the files
 * written by SetupCoordinator and UpdateCoordinator all live under it.
 */
using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Service;

public static class Program {
    public static async Task Main(string[] args) {
        using var host = await StartAsync(args);
        await host.WaitForShutdownAsync();
    }
    /// <summary>
    /// Builds the service from appsettings.json and the command line, creates its state store and starts it.
    /// Off Windows, AddWindowsService leaves it a console program.
    /// </summary>
    public static async Task<IHost> StartAsync(string[] args) {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddWindowsService(options => options.ServiceName = "RENRIDOR Backup App");
        // A missing or empty DataDirectory falls back to the default. A relative value is resolved
        // against the current directory by Path.GetFullPath.
        var dataDirectory = builder.Configuration["DataDirectory"] is { Length: > 0 } configured ? Path.GetFullPath(configured)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENRIDOR", "BackupApp");
        var simulatedVolumes = builder.Configuration.GetSection("SimulatedVolumes").Get<List<SimulatedVolumeDefinition>>() ?? [];
        var updateSettings = builder.Configuration.GetSection("Updates").Get<UpdateSettings>() ?? new UpdateSettings();
        var services = builder.Services;
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton(new SqliteBackupStateStore(Path.Combine(dataDirectory, "state.db")));
        // The interface resolves to the same concrete instance, so the InitializeAsync call below
        // prepares the store that every consumer receives.
        services.AddSingleton<IBackupStateStore>(provider => provider.GetRequiredService<SqliteBackupStateStore>());
        services.AddSingleton<ISnapshotProvider>(_ => new CopySnapshotProvider(Path.Combine(dataDirectory, "snapshots")));
        services.AddSingleton<BackupRunner>();
        services.AddSingleton<BackupChangeProbe>();
        services.AddSingleton<IBackupTriggerEvaluator, BackupTriggerEvaluator>();
        services.AddSingleton<IDestinationMarkerStore, DestinationMarkerStore>();
        services.AddSingleton<IVolumeDiscovery>(new VolumeDiscovery(simulatedVolumes));
        services.AddSingleton<IVolumeChangeMonitor, PollingVolumeChangeMonitor>();
        services.AddSingleton<IKnownFolderResolver, KnownFolderResolver>();
        services.AddSingleton<INotificationService, LogNotificationService>();
        services.AddSingleton<ServiceState>();
        // ActivatorUtilities fills the constructor from the container and takes the plain
        // dataDirectory string as an explicit argument, since the container cannot resolve it.
        services.AddSingleton(provider => ActivatorUtilities.CreateInstance<SetupCoordinator>(provider, dataDirectory));
        services.AddSingleton<BackupCoordinator>();
        // The hosted service is a lookup of the singleton, so the host runs the same instance that
        // other components receive rather than a second copy.
        services.AddHostedService(provider => provider.GetRequiredService<BackupCoordinator>());
        services.AddSingleton(provider => ActivatorUtilities.CreateInstance<UpdateCoordinator>(provider, dataDirectory, updateSettings));
        services.AddHostedService(provider => provider.GetRequiredService<UpdateCoordinator>());
        services.AddHostedService<StatusPipeServer>();
        var host = builder.Build();
        // The store is initialized after Build but before StartAsync, so no hosted service reaches
        // the database before it is prepared.
        await host.Services.GetRequiredService<SqliteBackupStateStore>().InitializeAsync();
        await host.StartAsync();
        return host;
    }
}
