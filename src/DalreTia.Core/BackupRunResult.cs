namespace DalreTia.Core;

/// <summary>
/// A backup's overall outcome, returned by <see cref="IBackupRunner"/> and summarised in
/// history and notifications.
/// </summary>
public sealed record BackupRunResult(
    Guid BackupId,
    BackupJobStatus Status,
    string ManifestPath,
    long BytesCopied,
    int Added,
    int Changed,
    int Deleted,
    int WarningCount,
    int ErrorCount,
    bool SafeToDisconnect,
    string Message);
