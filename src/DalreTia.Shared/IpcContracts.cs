/*
 * Shared contract for the client and the service: the pipe name, a message size limit, the set of
 * commands, and the response record that carries the results.
 */
using System.Text.Json.Serialization;

namespace DalreTia.Shared;

public static class IpcConstants
{
    public const string PipeName = "RENRIDOR.BackupApp.Service";
    public const int MaximumMessageCharacters = 131_072;
}

/// <summary>
/// The string enum converter writes commands by name, so reordering members keeps JSON messages
/// compatible but renaming one does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ServiceCommand>))]
public enum ServiceCommand
{
    GetStatus,
    GetSetupOptions,
    SaveSetup,
    StartBackup,
    CancelBackup,
    PauseAutomaticBackup,
    ResumeAutomaticBackup,
    AddSourceFolder,
    GetHistory,
    GetHistoryDetails,
    GetUpdateStatus,
    CheckForUpdates,
    InstallUpdate
}

/// <summary>
/// Every payload field defaults to null, so a response fills only the fields it needs.
/// </summary>
public sealed record ServiceResponse(
    Guid CorrelationId,
    bool Success,
    ServiceStatus? Status = null,
    SetupOptions? SetupOptions = null,
    IReadOnlyList<HistoryItem>? History = null,
    UpdateStatus? UpdateStatus = null,
    HistoryDetails? HistoryDetails = null,
    string? Error = null);
