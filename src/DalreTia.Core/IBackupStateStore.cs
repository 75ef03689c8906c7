namespace DalreTia.Core;

/// <summary>
/// Reads and writes the backup state (backup history + current-index cache).
/// </summary>
public interface IBackupStateStore
{
    /// <summary>
    /// Creates the state store and its schema if missing.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a completed job's history.
    /// </summary>
    Task RecordJobAsync(BackupManifest manifest, string manifestPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current index for one profile+destination pair: relative path ->
    /// current fingerprint.
    /// </summary>
    Task<IReadOnlyDictionary<string, FileFingerprint>> ReadCurrentIndexAsync(
        Guid profileId,
        Guid destinationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces one profile+destination pair's entire current index with the given set.
    /// </summary>
    Task ReplaceCurrentIndexAsync(
        Guid profileId,
        Guid destinationId,
        IReadOnlyDictionary<string, FileFingerprint> files,
        CancellationToken cancellationToken = default);
}
