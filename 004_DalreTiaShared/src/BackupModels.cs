using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalreTia.Shared;

/// <summary>
/// A set inherits core tier and starts enabled unless the record says otherwise.
/// </summary>
public sealed record BackupSetDefinition(
    string Id,
    string DisplayName,
    string Description,
    string SourcePath,
    FileType[] FileTypes,
    SetTier Tier = SetTier.Core,
    bool Enabled = true);

public sealed record FileTypeCategory(
    string Id,
    string Label,
    string Description,
    FileType[] FileTypes,
    SetTier DefaultTier = SetTier.Core);

/// <summary>
/// Start and end times are stored as separate hour and minute fields, and nothing here checks their
/// ranges. Disabled set ids may be null when no set is turned off.
/// </summary>
public sealed record SetupConfiguration(
    string SourcePath,
    string DestinationPath,
    int StartHour,
    int StartMinute,
    int EndHour,
    int EndMinute,
    FileType[] FileTypes,
    string[]? DisabledSetIds = null,
    bool WindowsNotificationsEnabled = false,
    int MirrorExtraFileWarningCount = 1000);
