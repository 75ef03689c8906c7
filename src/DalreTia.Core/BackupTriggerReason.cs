namespace DalreTia.Core;

/// <summary>
/// Why a backup attempt is being considered. Carried on <see cref="TriggerContext"/> so a
/// <see cref="IBackupTriggerEvaluator"/> can decide differently for a drive that just arrived
/// than for a scheduled attempt or an explicit manual retry.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics.
/// </remarks>
public enum BackupTriggerReason
{
    /// <summary>
    /// Explicit numbers keep stored or logged reasons stable; DriveArrived is the zero default.
    /// </summary>
    DriveArrived = 0,
    Schedule = 1,
    Manual = 2
}
