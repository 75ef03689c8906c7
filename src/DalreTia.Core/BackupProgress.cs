namespace DalreTia.Core;

/// <summary>
/// A point-in-time progress report from the backup engine.
/// </summary>
public sealed record BackupProgress(
    int Percent,
    string Stage,
    string Message);
