/*
 * Positional record bundling a backup's inputs; unusual-change confirmation defaults to false,
 * snapshot warnings to null.
 */
namespace DalreTia.Core;

public sealed record BackupRunRequest(
    BackupProfile Profile,
    VolumeIdentity Destination,
    DestinationMarker Marker,
    Guid MachineId,
    string MachineName,
    bool ConfirmUnusualChanges = false,
    IReadOnlyList<string>? SnapshotWarnings = null);
