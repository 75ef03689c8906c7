using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalreTia.Shared;

public sealed record DestinationOption(
    string RootPath,
    string DisplayName,
    string FileSystem,
    long TotalCapacity,
    long AvailableCapacity,
    bool IsRemovable,
    bool IsSimulated,
    bool IsSystemVolume,
    Guid? ExistingMachineId = null,
    string? ExistingMachineName = null,
    DateTimeOffset? ExistingBackupUtc = null,
    bool IsRegistered = false,
    DateTimeOffset? RegisteredLastBackupUtc = null,
    SetupConfiguration? ExistingSettings = null)
{
    /// <summary>
    /// Short label for picker columns and trust lines: root path, drive label and capacity.
    /// A label that only repeats the root path is shown as "Unnamed drive".
    /// </summary>
    [JsonIgnore]
    public string PickerDisplayName
    {
        get
        {
            // The root-path match ignores case.
            var name = string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Trim().Equals(RootPath, StringComparison.OrdinalIgnoreCase)
                ? "Unnamed drive"
                : DisplayName.Trim();
            // Binary units: 1024^4 bytes and above shows as TB with one optional decimal, so
            // 1,649,267,441,664 bytes gives "1.5 TB"; anything smaller shows as GB, including zero
            // as "0 GB".
            var cap = TotalCapacity >= 1024L * 1024 * 1024 * 1024
                ? $"{TotalCapacity / 1024.0 / 1024 / 1024 / 1024:0.#} TB"
                : $"{TotalCapacity / 1024.0 / 1024 / 1024:0.#} GB";
            return $"{RootPath}  —  {name}  —  {cap}";
        }
    }
}

/// <summary>
/// Bundles the suggested source folders and destination drives with the current settings for the
/// setup screen.
/// </summary>
public sealed record SetupOptions(
    IReadOnlyList<string> SuggestedSourcePaths,
    IReadOnlyList<DestinationOption> Destinations,
    SetupConfiguration Current);
