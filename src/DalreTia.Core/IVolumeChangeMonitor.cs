namespace DalreTia.Core;

/// <summary>
/// Watches for volume arrivals and removals, raising <see cref="VolumesChanged"/> whenever
/// one happens, so a caller can follow up with a full <see cref="IVolumeDiscovery"/> pass.
/// </summary>
public interface IVolumeChangeMonitor : IAsyncDisposable
{
    /// <summary>
    /// Carries no details of which volume changed; handlers rediscover everything instead.
    /// </summary>
    event EventHandler VolumesChanged;

    /// <summary>Starts listening for volume changes.</summary>
    void Start();

    /// <summary>Stops listening.</summary>
    void Stop();
}
