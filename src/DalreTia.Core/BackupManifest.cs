/*
 * Immutable record of one backup run: backup, machine and destination IDs, start and optional
 * completion times, status, verification mode, entry list and counters.
 */
namespace DalreTia.Core;

public sealed record BackupManifest
{
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Left unset by an initializer, this holds CurrentFormatVersion, currently 1.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>
    /// Members marked required must be set when constructing.
    /// </summary>
    public required Guid BackupId { get; init; }

    public required Guid MachineId { get; init; }

    public required string MachineName { get; init; }

    public required Guid DestinationId { get; init; }

    public required DateTimeOffset StartedUtc { get; init; }

    public DateTimeOffset? CompletedUtc { get; init; }

    public required BackupJobStatus Status { get; init; }

    public required VerificationMode VerificationMode { get; init; }

    public required IReadOnlyList<ManifestEntry> Entries { get; init; }

    public long BytesCopied { get; init; }

    public int WarningCount { get; init; }

    public int ErrorCount { get; init; }

    public bool SourceScanAuthoritative { get; init; }

    public bool UnusualChangeDetected { get; init; }
}
