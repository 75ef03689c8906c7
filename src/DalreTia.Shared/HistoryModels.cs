/*
 * Records that carry backup history: a HistoryItem sums up one backup run with byte, warning,
 * error and change counts plus an optional list of HistoryIssue details, and HistoryDetails pairs
 * a total change count with a list of HistoryChange entries.
 */
namespace DalreTia.Shared;

/// <summary>
/// Added, Changed and Deleted default to zero and Issues to null, so callers can leave them out.
/// </summary>
public sealed record HistoryItem(
    Guid BackupId,
    DateTimeOffset StartedUtc,
    DateTimeOffset? CompletedUtc,
    string Status,
    long BytesCopied,
    int WarningCount,
    int ErrorCount,
    string ManifestPath,
    int Added = 0,
    int Changed = 0,
    int Deleted = 0,
    IReadOnlyList<HistoryIssue>? Issues = null);

public sealed record HistoryIssue(
    string Level,
    string Summary,
    string Path,
    string TechnicalDetail,
    string? Operation = null,
    string? SourcePath = null,
    string? DestinationPath = null);

public sealed record HistoryChange(
    string Change,
    string Path);

public sealed record HistoryDetails(
    int TotalChanges,
    IReadOnlyList<HistoryChange> Changes);
