/*
 * Immutable records that carry the inputs and result of a backup trigger decision, along with
 * per-file fingerprint and manifest data, and hold no logic of their own.
 */
namespace DalreTia.Core;

/// <summary>
/// The trailing flags default to false, so a caller that omits them reports no overdue schedule, no
/// changed files and no duplicate destination identity.
/// </summary>
public sealed record TriggerContext(
    BackupProfile Profile,
    bool DestinationConnected,
    DateTimeOffset? LastFullySuccessfulBackupUtc,
    DateTimeOffset Now,
    BackupTriggerReason Reason,
    bool ScheduledBackupOverdue = false,
    bool FilesChanged = false,
    bool DuplicateDestinationIdentity = false);

public sealed record TriggerEvaluation(
    TriggerDecision Decision,
    string Explanation);

/// <summary>
/// Sha256 defaults to null, so a fingerprint can be built from length and write time alone.
/// </summary>
public sealed record FileFingerprint(
    long Length,
    DateTimeOffset LastWriteUtc,
    string? Sha256 = null);

/// <summary>
/// VersionId, Error, FailureOperation and both paths default to null when they are not supplied.
/// </summary>
public sealed record ManifestEntry(
    Guid SourceId,
    string LogicalPath,
    FileChangeKind Change,
    long Length,
    DateTimeOffset LastWriteUtc,
    string? Sha256,
    string? VersionId = null,
    string? Error = null,
    string? FailureOperation = null,
    string? SourcePath = null,
    string? DestinationPath = null);
