namespace DalreTia.Core;

/// <summary>
/// Lifecycle states for a backup job.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics; the UI must map them to human labels rather
/// than showing enum names directly to the user.
/// </remarks>
public enum BackupJobStatus
{
    /// <summary>
    /// Numeric values are fixed because persisted history may store them; append new states rather
    /// than renumbering.
    /// </summary>
    Queued = 0,
    Preparing = 1,
    Scanning = 2,
    CreatingSnapshot = 3,
    Copying = 4,
    Verifying = 5,
    Finalising = 6,
    Completed = 7,
    CompletedWithWarnings = 8,
    Failed = 9,
    Cancelled = 10,
    Interrupted = 11,
    Paused = 12,
    NeedsReview = 13
}
