/*
 * Checks a JSON manifest over HTTP for a version newer than this assembly's and keeps the result
 * in an UpdateStatus. It can download the installer into the data directory and start the
 * configured installer command on it. A background loop checks at start and then daily, installing
 * automatically when the saved setup allows it, and CheckAsync and InstallAsync also serve user
 * requests. One semaphore keeps a check and an install from overlapping, and InstallAsync installs
 * only what the last check marked as installable.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using DalreTia.Shared;

namespace DalreTia.Service;

/// <summary>
/// The Updates settings; an empty address means the one in UpdateEndpoints.
/// </summary>
public sealed record UpdateSettings(string? ManifestAddress = null, string? InstallerAddress = null, string InstallerCommand = "msiexec");

/// <summary>
/// Checks the update manifest for a newer version and installs it with Windows Installer, when asked and,
/// with automatic updates on, at start and then once a day.
/// </summary>
public sealed class UpdateCoordinator : BackgroundService {
    private sealed record UpdateManifest(string Version);
    /// <summary>
    /// Keeps three parts, such as 1.4.2, so the version comparison ignores the revision number.
    /// </summary>
    private static readonly string CurrentVersion = typeof(UpdateCoordinator).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Shared by all instances. A request that runs past 30 seconds fails with
    /// TaskCanceledException, which the catch blocks treat as a failure rather than a stop.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SetupCoordinator setup; private readonly ILogger<UpdateCoordinator> logger;
    private readonly string dataDirectory, manifestAddress, installerAddress, installerCommand;
    private readonly SemaphoreSlim working = new(1, 1);
    /// <summary>
    /// Written only while the semaphore is held. GetStatus reads it without taking the semaphore.
    /// </summary>
    private UpdateStatus status = new("NotChecked", CurrentVersion, null, "Not checked yet.");
    public UpdateCoordinator(SetupCoordinator setupCoordinator, ILogger<UpdateCoordinator> logger, string dataDirectory, UpdateSettings settings) {
        setup = setupCoordinator; this.logger = logger; this.dataDirectory = dataDirectory;
        // Addresses that are empty or whitespace-only fall back to UpdateEndpoints.
        manifestAddress = string.IsNullOrWhiteSpace(settings.ManifestAddress) ? UpdateEndpoints.ManifestAddress : settings.ManifestAddress;
        installerAddress = string.IsNullOrWhiteSpace(settings.InstallerAddress) ? UpdateEndpoints.InstallerAddress : settings.InstallerAddress;
        installerCommand = settings.InstallerCommand;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        try {
            while (true) {
                // The setting is read on each pass, so turning automatic updates on or off takes
                // effect at the next daily check.
                if (GetStatus().AutomaticUpdatesEnabled && (await CheckAsync(false, stoppingToken)).CanInstall)
                    await InstallAsync(true, stoppingToken);
                await Task.Delay(TimeSpan.FromDays(1), stoppingToken);
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
    /// <summary>
    /// AutomaticUpdatesEnabled always comes from the saved setup and counts as on before any setup
    /// exists.
    /// </summary>
    public UpdateStatus GetStatus() => status with { AutomaticUpdatesEnabled = setup.Saved.Setup?.AutomaticUpdatesEnabled ?? true };
    public async Task<UpdateStatus> CheckAsync(bool userInitiated, CancellationToken cancellationToken) {
        await working.WaitAsync(cancellationToken);
        try {
            logger.LogInformation("Checking for updates at {Address} ({Trigger})", manifestAddress, userInitiated ? "asked by the user" : "automatic");
            var manifest = await Http.GetFromJsonAsync<UpdateManifest>(manifestAddress, cancellationToken);
            // A missing manifest or an unparsable version raises InvalidDataException, which is
            // caught below and reported as a failed check.
            if (!Version.TryParse(manifest?.Version, out var available)) throw new InvalidDataException("The update information names no version.");
            // Example: an available 1.5.0 against a current 1.4.2 gives UpdateAvailable with both
            // trailing flags true. An equal or older version gives UpToDate with both flags false.
            var newer = available > Version.Parse(CurrentVersion);
            status = new UpdateStatus(newer ? "UpdateAvailable" : "UpToDate", CurrentVersion, available.ToString(),
                newer ? $"Version {available} is available." : "This is the newest version.", newer, newer);
        } catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidDataException or NotSupportedException
            or TaskCanceledException && !cancellationToken.IsCancellationRequested) {
            // A timeout arrives as TaskCanceledException with no cancellation requested and is
            // reported as a failed check. A real cancellation propagates to the caller.
            logger.LogWarning(exception, "The update check failed");
            status = new UpdateStatus("Failed", CurrentVersion, null, "The update check failed: " + exception.Message);
        } finally { working.Release(); }
        return GetStatus();
    }
    /// <summary>
    /// Downloads the installer into the data folder and starts Windows Installer on it quietly.
    /// </summary>
    public async Task<UpdateStatus> InstallAsync(bool automatic, CancellationToken cancellationToken) {
        await working.WaitAsync(cancellationToken);
        try {
            // Refuses unless the last check found a newer version. Only the message changes, and
            // the state is kept.
            if (!status.CanInstall) {
                status = status with { Message = "There is no newer version to install. Check for updates first." };
                return GetStatus();
            }
            // The file name is the last segment of the installer address, so downloading from the
            // same address again replaces the earlier file.
            var installer = Path.Combine(dataDirectory, "updates", Path.GetFileName(new Uri(installerAddress).LocalPath));
            Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
            // Both streams close before the process starts, so the installer reads a complete file
            // that is no longer held open.
            await using (var download = await Http.GetStreamAsync(installerAddress, cancellationToken))
            await using (var file = File.Create(installer)) {
                await download.CopyToAsync(file, cancellationToken);
            }
            logger.LogInformation("Installing version {Version} ({Trigger})", status.AvailableVersion, automatic ? "automatic" : "asked by the user");
            // Starts the configured command with /i, /quiet and /norestart without waiting for it
            // to finish. The using releases only the process handle.
            using var process = Process.Start(new ProcessStartInfo(installerCommand) { ArgumentList = { "/i", installer, "/quiet", "/norestart" } });
            // CanInstall becomes false, so another install needs a new check first.
            status = status with { State = "Installing", Message = $"Installing version {status.AvailableVersion}.", CanInstall = false };
        } catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or Win32Exception
            or TaskCanceledException && !cancellationToken.IsCancellationRequested) {
            // Win32Exception covers an installer command that cannot be started.
            logger.LogWarning(exception, "The update could not be installed");
            status = status with { State = "Failed", Message = "The update could not be installed: " + exception.Message };
        } finally { working.Release(); }
        return GetStatus();
    }
}
