namespace DalreTia.Core;

/// <summary>
/// Runs one backup job and reports progress.
/// </summary>
public interface IBackupRunner
{
    /// <summary>
    /// Progress is optional, so callers that pass null get the result only.
    /// </summary>
    Task<BackupRunResult> RunAsync(
        BackupRunRequest request,
        CancellationToken cancellationToken = default,
        IProgress<BackupProgress>? progress = null);
}
