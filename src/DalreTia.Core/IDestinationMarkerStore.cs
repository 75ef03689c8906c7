namespace DalreTia.Core;

/// <summary>
/// Reads a destination's identity marker and, separately, creates one for a new volume.
/// </summary>
public interface IDestinationMarkerStore
{
    /// <summary>
    /// Resolves a destination's identity from its marker, or null if there is none.
    /// </summary>
    Task<DestinationMarker?> ReadAsync(VolumeIdentity volume, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new identity for a volume.
    /// </summary>
    Task<DestinationMarker> CreateAsync(VolumeIdentity volume, CancellationToken cancellationToken = default);
}
