using DalreTia.Core;

namespace DalreTia.Service;

/// <summary>
/// The machine's ready fixed and removable drives, and each simulated volume whose folder exists.
/// </summary>
public sealed class VolumeDiscovery : IVolumeDiscovery {
    private readonly IReadOnlyList<SimulatedVolumeDefinition> simulatedVolumes;
    public VolumeDiscovery(IReadOnlyList<SimulatedVolumeDefinition> simulatedVolumes) { this.simulatedVolumes = simulatedVolumes; }
    public Task<IReadOnlyList<VolumeIdentity>> DiscoverAsync(CancellationToken cancellationToken = default) {
        var volumes = new List<VolumeIdentity>();
        foreach (var drive in DriveInfo.GetDrives()) {
            // A drive can go away between listing and reading its details; it is left out then.
            try {
                if (drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable)
                    volumes.Add(new VolumeIdentity(drive.RootDirectory.FullName, null, null, drive.DriveFormat, drive.VolumeLabel,
                        drive.TotalSize, drive.AvailableFreeSpace, null, drive.DriveType == DriveType.Removable));
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        foreach (var simulated in simulatedVolumes.Where(volume => Directory.Exists(volume.Path))) {
            var root = Path.GetFullPath(simulated.Path);
            volumes.Add(new VolumeIdentity(root, simulated.VolumeId, null, "Simulated",
                simulated.Label ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(root)), simulated.TotalCapacity,
                simulated.AvailableCapacity, null, true, IsSimulated: true));
        }
        return Task.FromResult<IReadOnlyList<VolumeIdentity>>(volumes);
    }
}
