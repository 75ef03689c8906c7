/*
 * Declares an asynchronous, cancellable lookup that returns a read-only list of volume identities.
 */
namespace DalreTia.Core;

public interface IVolumeDiscovery
{
    Task<IReadOnlyList<VolumeIdentity>> DiscoverAsync(CancellationToken cancellationToken = default);
}
