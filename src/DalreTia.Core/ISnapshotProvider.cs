namespace DalreTia.Core;

/// <summary>
/// A self-cleaning handle to a snapshot of one source folder: copy from
/// <see cref="SnapshotRoot"/> instead of the live folder so the source can
/// change mid-backup without producing a torn copy.
/// </summary>
public interface ISnapshotLease : IAsyncDisposable
{
    /// <summary>
    /// The live folder that SnapshotRoot mirrors.
    /// </summary>
    string OriginalRoot { get; }
    string SnapshotRoot { get; }
}

/// <summary>
/// Best-effort file-level snapshots. Returning null means no snapshot could be created.
/// </summary>
public interface ISnapshotProvider
{
    /// <summary>
    /// Null is a normal outcome, not an error; callers then copy from the live folder.
    /// </summary>
    Task<ISnapshotLease?> TryCreateAsync(
        string sourceRoot,
        CancellationToken cancellationToken = default);
}
