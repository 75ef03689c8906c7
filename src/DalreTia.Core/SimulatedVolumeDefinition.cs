namespace DalreTia.Core;

/// <summary>
/// A backup destination run locally/offline for development, testing, or audit: a folder
/// that stands in for an external drive.
/// </summary>
/// <param name="Path">The folder this simulated volume stands in for.</param>
/// <param name="VolumeId">Identity to report for it.</param>
/// <param name="Label">Friendly name used when showing the destination.</param>
/// <param name="TotalCapacity">Bytes, for capacity/space checks.</param>
/// <param name="AvailableCapacity">Bytes, for capacity/space checks.</param>
public sealed record SimulatedVolumeDefinition(
    string Path,
    string VolumeId,
    string? Label = null,
    long TotalCapacity = 1_000_000_000_000,      // 1 TB
    long AvailableCapacity = 750_000_000_000);   // 750 GB
