namespace DalreTia.Engine;

/// <summary>
/// One backup date that files can be restored from.
/// </summary>
public sealed record RestorePoint(
    Guid BackupId,
    DateTimeOffset CompletedUtc);
