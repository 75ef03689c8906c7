namespace DalreTia.Core;

/// <summary>
/// How to behave when a restore would land on a name that already exists in the destination.
/// </summary>
public enum RestoreCollisionChoice
{
    /// <summary>
    /// Values are explicit so a stored or serialised choice keeps its meaning if members are
    /// reordered; Skip is the default (zero) value.
    /// </summary>
    Skip = 0,
    RenameRestoredCopy = 1,
    /// <summary>
    /// KeepNewer decides by comparing the existing file against the backed-up copy, so either one
    /// may survive.
    /// </summary>
    KeepNewer = 2,
    Overwrite = 3
}

/// <summary>
/// A request to restore one file from a backup.
/// </summary>
/// <param name="BackupRoot">The backup's root folder.</param>
/// <param name="RelativePath">The file's path within the backup, relative to
/// <paramref name="BackupRoot"/>.</param>
/// <param name="DestinationRoot">Where the restored file should be written.</param>
/// <param name="CollisionChoice">What to do if a file already exists at the destination.</param>
/// <param name="DestinationRelativePath">
/// An optional path, relative to <paramref name="DestinationRoot"/>, to restore to instead of
/// the backup's own relative path.
/// </param>
public sealed record RestoreRequest(
    string BackupRoot,
    string RelativePath,
    string? DestinationRoot,
    RestoreCollisionChoice CollisionChoice,
    string? DestinationRelativePath = null);

/// <summary>
/// The outcome of a restore operation.
/// </summary>
public sealed record RestoreResult(
    bool Restored,
    string OutputPath,
    string Message);
