/*
 * Keeps the user's setup in settings.json under the data directory, loads it once at construction
 * and mirrors it into ServiceState. GetOptionsAsync gathers what a setup screen needs: the
 * suggested personal folders, and for each discovered volume its capacity, whether it is the
 * system drive, the newest backup found on it and whether its marker matches the saved
 * destination. Every change goes through the private SaveAsync. That method lets one writer in at
 * a time, writes the file with AtomicJson, and only then publishes the new record and refreshes
 * the status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Core;
using DalreTia.Engine;
using DalreTia.Shared;

namespace DalreTia.Service;

/// <summary>
/// What the service keeps between starts: the user's settings and the identities that backups use.
/// MachineName is null until setup names an existing machine, and then the computer's name is used.
/// </summary>
public sealed record SavedSetup(SetupConfiguration? Setup, Guid MachineId, string? MachineName, Guid ProfileId,
    Guid? DestinationId = null, bool Paused = false, string DestinationName = "", string BackupBrowsePath = "");

public sealed class SetupCoordinator {
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. The converter writes
    /// enums as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
        WriteIndented = true, Converters = { new JsonStringEnumConverter() }
    };
    private readonly ServiceState state; private readonly IVolumeDiscovery volumes;
    private readonly IDestinationMarkerStore markers; private readonly IKnownFolderResolver folders;
    private readonly string settingsPath;
    /// <summary>
    /// Admits one writer at a time, so two changes cannot both start from the same record and lose
    /// one another's edit.
    /// </summary>
    private readonly SemaphoreSlim saving = new(1, 1);
    /// <summary>
    /// Volatile so that readers on other threads see each newly published record. Records are
    /// replaced whole, never changed in place.
    /// </summary>
    private volatile SavedSetup saved;
    public SetupCoordinator(ServiceState serviceState, IVolumeDiscovery volumeDiscovery, IDestinationMarkerStore markerStore,
        IKnownFolderResolver knownFolders, string dataDirectory) {
        state = serviceState; volumes = volumeDiscovery; markers = markerStore; folders = knownFolders;
        settingsPath = Path.Combine(dataDirectory, "settings.json");
        // A missing file means a first start: no setup, plus fresh machine and profile IDs. A file
        // that deserializes to null stops construction instead of generating new IDs.
        saved = File.Exists(settingsPath)
            ? JsonSerializer.Deserialize<SavedSetup>(File.ReadAllText(settingsPath), JsonOptions)
                ?? throw new InvalidDataException("The service's settings file is empty.")
            : new SavedSetup(null, Guid.NewGuid(), null, Guid.NewGuid());
        ShowInStatus(saved);
    }
    public SavedSetup Saved => saved;
    public async Task<SetupOptions> GetOptionsAsync(CancellationToken cancellationToken) {
        // Reads the record once, so every option is built from the same snapshot even if a save
        // lands meanwhile.
        var current = saved;
        var suggested = folders.ResolvePersonalFolders(current.Setup?.OwnerName).Select(source => source.RootPath).ToList();
        // Used to flag the system drive. Falls back to / when no root is found.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "/";
        var destinations = new List<DestinationOption>();
        foreach (var volume in await volumes.DiscoverAsync(cancellationToken)) {
            var newest = await ReadNewestManifestAsync(volume, cancellationToken);
            DestinationMarker? marker = null;
            // An unreadable marker counts as no marker, so the drive is still listed, just not as
            // registered.
            try { marker = await markers.ReadAsync(volume, cancellationToken); } catch (InvalidDataException) { }
            // A drive counts as registered only when its marker's ID equals the saved
            // DestinationId.
            var registered = marker != null && marker.DestinationId == current.DestinationId;
            // Shows the newest manifest's completion time, or its start time if that run never
            // completed. The last run time is reported only for the registered drive.
            destinations.Add(new DestinationOption(volume.RootPath, volume.VolumeLabel, volume.FileSystem ?? "",
                volume.TotalCapacity, volume.AvailableCapacity, volume.IsRemovable, volume.IsSimulated,
                !volume.IsSimulated && volume.RootPath.Equals(systemRoot, StringComparison.OrdinalIgnoreCase),
                newest?.MachineId, newest?.MachineName, newest?.CompletedUtc ?? newest?.StartedUtc, registered,
                registered ? state.Get().LastRunUtc : null));
        }
        // Without a saved setup, a default built from the suggested folders is offered.
        return new SetupOptions(suggested, destinations, current.Setup ?? new SetupConfiguration("", suggested));
    }
    public async Task SaveAsync(SetupConfiguration setup, CancellationToken cancellationToken) {
        var volume = (await volumes.DiscoverAsync(cancellationToken)).FirstOrDefault(candidate => SamePath(candidate.RootPath, setup.DestinationRootPath))
            ?? throw new InvalidDataException("The backup drive is not connected.");
        // An existing marker is reused, so a drive keeps its destination ID across setups. A drive
        // without one gets a new marker.
        var marker = await markers.ReadAsync(volume, cancellationToken) ?? await markers.CreateAsync(volume, cancellationToken);
        await SaveAsync(current => {
            // If the setup names an existing machine, that machine's ID and name replace the
            // current ones, so backups continue in its folder. Otherwise the current values stay.
            var updated = current with {
                Setup = setup, DestinationId = marker.DestinationId, DestinationName = volume.VolumeLabel,
                MachineId = setup.ExistingMachineId ?? current.MachineId, MachineName = setup.ExistingMachineName ?? current.MachineName
            };
            // The layout is built only to find the machine's folder on the drive. An empty profile
            // is enough for that, and a null machine name falls back to this computer's name.
            var layout = new BackupLayout(new BackupRunRequest(new BackupProfile(updated.ProfileId, "", []), volume, marker,
                updated.MachineId, updated.MachineName ?? Environment.MachineName));
            return updated with { BackupBrowsePath = layout.MachineRoot };
        }, cancellationToken);
        // Discovery has just found the drive, so it is marked as connected.
        state.Update(status => status with { IsDriveConnected = true });
    }
    public async Task<ServiceStatus> AddSourceFolderAsync(string sourcePath, CancellationToken cancellationToken) {
        if (saved.Setup == null) throw new InvalidOperationException("Set up your backup before adding folders.");
        // A folder already present (same path after normalization) leaves the record unchanged,
        // though the file is still written again.
        await SaveAsync(current => current.Setup!.SourcePaths.Any(path => SamePath(path, sourcePath)) ? current
            : current with { Setup = current.Setup with { SourcePaths = [.. current.Setup.SourcePaths, sourcePath] } }, cancellationToken);
        return state.Get();
    }
    public Task SetPausedAsync(bool paused, CancellationToken cancellationToken)
        => SaveAsync(current => current with { Paused = paused }, cancellationToken);
    private async Task SaveAsync(Func<SavedSetup, SavedSetup> change, CancellationToken cancellationToken) {
        await saving.WaitAsync(cancellationToken);
        try {
            // The change runs inside the lock on the newest record, so concurrent edits apply one
            // after another.
            var updated = change(saved);
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            await AtomicJson.WriteAsync(settingsPath, updated, JsonOptions, cancellationToken);
            // Published only after the write succeeds. If writing throws, both memory and status
            // keep the previous setup.
            saved = updated;
            ShowInStatus(updated);
        } finally { saving.Release(); }
    }
    /// <summary>
    /// Moves the status from NotConfigured to Ready only when a setup exists. Any other state is
    /// kept as it is, while the configuration fields are always refreshed. Notifications count as
    /// on until a setup says otherwise.
    /// </summary>
    private void ShowInStatus(SavedSetup current) => state.Update(status => (status.State == "NotConfigured" && current.Setup != null
            ? status with { State = "Ready", Headline = "Backups are set up", Message = $"Your files will be backed up to {current.DestinationName}." }
            : status) with {
        IsConfigured = current.Setup != null, AutomaticBackupPaused = current.Paused, DestinationName = current.DestinationName,
        BackupBrowsePath = current.BackupBrowsePath, WindowsNotificationsEnabled = current.Setup?.WindowsNotificationsEnabled ?? true
    });
    /// <summary>
    /// The newest manifest of any machine on the drive; manifest names start with their start time.
    /// </summary>
    private static async Task<BackupManifest?> ReadNewestManifestAsync(VolumeIdentity volume, CancellationToken cancellationToken) {
        var pcBackups = Path.Combine(volume.RootPath, "PC Backups");
        if (!Directory.Exists(pcBackups)) return null;
        try {
            // Takes the greatest file name by ordinal order across all machine folders, so one
            // manifest represents the whole drive.
            var newest = Directory.EnumerateDirectories(pcBackups)
                .Select(machine => Path.Combine(machine, ".BackupApp", "manifests")).Where(Directory.Exists)
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.json"))
                .MaxBy(Path.GetFileName, StringComparer.Ordinal);
            if (newest == null) return null;
            await using var stream = File.OpenRead(newest);
            return await JsonSerializer.DeserializeAsync<BackupManifest>(stream, JsonOptions, cancellationToken);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) {
            // A drive that cannot be read, or that holds a broken manifest, shows no previous
            // backup instead of failing the whole list.
            return null;
        }
    }
    /// <summary>
    /// Normalizes both paths to full form, drops a trailing separator and ignores case, so
    /// C:\Backup\ and c:\backup count as the same.
    /// </summary>
    private static bool SamePath(string left, string right) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
        StringComparison.OrdinalIgnoreCase);
}
