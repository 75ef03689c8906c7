namespace DalreTia.Core;

/// <summary>
/// How strongly to verify a backup's integrity.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics.
/// </remarks>
public enum VerificationMode
{
    /// <summary>
    /// Values are explicit so persisted settings keep their meaning; Fast is the zero default.
    /// </summary>
    Fast = 0,
    Standard = 1,
    Full = 2
}

/// <summary>
/// Why one file changed between two sighting records.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics.
/// </remarks>
public enum FileChangeKind
{
    /// <summary>
    /// Unchanged, Skipped, Failed and Conflict carry no copy work, unlike Added, Changed and
    /// Deleted.
    /// </summary>
    Added = 0,
    Changed = 1,
    Deleted = 2,
    Unchanged = 3,
    Skipped = 4,
    Failed = 5,
    Conflict = 6
}

/// <summary>
/// What should happen next with a backup attempt.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics.
/// </remarks>
public enum TriggerDecision
{
    /// <summary>
    /// Unlike the other enums here, values are implicit, so reordering members changes their
    /// numbers.
    /// </summary>
    Run,
    DoNotRun,
    Wait,
    Prompt
}

/// <summary>
/// Lifecycle state for a single planned file operation.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics.
/// </remarks>
public enum JournalOperationState
{
    /// <summary>
    /// States advance in declared order for one operation; RolledBack ends an operation that did
    /// not reach Completed.
    /// </summary>
    Planned = 0,
    Staged = 1,
    OldVersionPreserved = 2,
    Published = 3,
    Completed = 4,
    RolledBack = 5
}

/// <summary>
/// The outcome of probing a backup destination.
/// </summary>
/// <remarks>
/// Stable member names are used in diagnostics.
/// </remarks>
public enum DestinationProbeStatus
{
    /// <summary>
    /// Only Recognized identifies a usable known destination.
    /// </summary>
    Recognized = 0,
    Unknown = 1,
    InvalidMarker = 2,
    DuplicateIdentity = 3,
    PhysicalIdentityConflict = 4,
    Unavailable = 5
}
