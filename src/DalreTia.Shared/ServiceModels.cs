/*
 * Defines two immutable records: a request pairing a command and correlation id with optional
 * inputs, and a status snapshot of state, progress, configuration and last-backup results.
 */
namespace DalreTia.Shared;

/// <summary>
/// Only Command and CorrelationId are required; Setup, BackupId and SourcePath default to null, so
/// callers can omit them positionally or by name.
/// </summary>
public sealed record ServiceRequest(
    ServiceCommand Command,
    Guid CorrelationId,
    SetupConfiguration? Setup = null,
    Guid? BackupId = null,
    string? SourcePath = null);

/// <summary>
/// Members with defaults were placed last so positional construction stays valid without them.
/// </summary>
public sealed record ServiceStatus(
    string State,
    string Headline,
    string Message,
    bool IsConfigured,
    bool IsBusy,
    bool AutomaticBackupPaused,
    bool SafeToDisconnect,
    int ProgressPercent,
    string DestinationName,
    string BackupBrowsePath,
    DateTimeOffset? LastCompleteSuccessUtc,
    DateTimeOffset? LastRunUtc,
    int LastWarningCount = 0,
    int LastErrorCount = 0,
    bool IsDriveConnected = false,
    DateTimeOffset? LastBackupStartedUtc = null,
    DateTimeOffset? LastBackupFinishedUtc = null,
    string? LastBackupOutcome = null,
    bool LastBackupSafeToDisconnect = false,
    bool WindowsNotificationsEnabled = true);
