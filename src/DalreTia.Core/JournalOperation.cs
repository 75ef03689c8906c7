/*
 * Positional record for one journaled file change, with its state and its staging, current and
 * version paths.
 */
namespace DalreTia.Core;

public sealed record JournalOperation(
    Guid OperationId,
    Guid SourceId,
    string LogicalPath,
    FileChangeKind Change,
    JournalOperationState State,
    string StagingPath,
    string CurrentPath,
    string VersionPath,
    DateTimeOffset UpdatedUtc);
