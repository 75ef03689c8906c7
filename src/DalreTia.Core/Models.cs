/*
 * Immutable records describe a backup profile, the identity of a storage volume, the marker stored
 * on a backup destination, and the result of probing a volume for that marker. Attributes fix the
 * marker's JSON property names.
 */
using System.Text.Json.Serialization;

namespace DalreTia.Core;

/// <summary>
/// The interval and retention stay null when not given, and resolve through the Effective
/// properties below. For example, a null interval yields twelve hours.
/// </summary>
public sealed record BackupProfile(
    Guid Id,
    string Name,
    IReadOnlyList<BackupSource> Sources,
    bool Enabled = true,
    bool TriggerOnDriveConnection = true,
    TimeSpan? MinimumAutomaticInterval = null,
    bool RunWhenFilesChangedWithinMinimumInterval = false,
    VerificationMode VerificationMode = VerificationMode.Standard,
    RetentionPolicy? Retention = null,
    int MaximumCopyRetries = 3)
{
    /// <summary>
    /// Applies the twelve-hour default when the profile has not specified a different automatic interval.
    /// </summary>
    public TimeSpan EffectiveMinimumAutomaticInterval => MinimumAutomaticInterval ?? TimeSpan.FromHours(12);

    /// <summary>
    /// Applies the default retention when the profile sets none.
    /// </summary>
    public RetentionPolicy EffectiveRetention => Retention ?? new RetentionPolicy();
}

public sealed record VolumeIdentity(
    string RootPath,
    string? VolumeGuid,
    uint? VolumeSerialNumber,
    string? FileSystem,
    string VolumeLabel,
    long TotalCapacity,
    long AvailableCapacity,
    string? PhysicalDiskId,
    bool IsRemovable,
    bool IsSimulated = false);

public sealed record DestinationMarker
{
    public const int CurrentFormatVersion = 2;

    /// <summary>
    /// The fixed JSON names keep the stored marker format apart from the C# property names. A
    /// marker whose JSON has no version keeps the current version from this initializer.
    /// </summary>
    [JsonPropertyName("formatVersion")]
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    [JsonPropertyName("destinationId")]
    public required Guid DestinationId { get; init; }

    [JsonPropertyName("createdUtc")]
    public required DateTimeOffset CreatedUtc { get; init; }

    [JsonPropertyName("application")]
    public string Application { get; init; } = "RENRIDOR Backup App";
}

public sealed record DestinationProbeResult(
    VolumeIdentity Volume,
    DestinationProbeStatus Status,
    DestinationMarker? Marker = null,
    string? Error = null);
