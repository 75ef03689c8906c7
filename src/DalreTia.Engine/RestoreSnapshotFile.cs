namespace DalreTia.Engine;

/// <summary>
/// One file as it stood on a backup date. RelativePath is the stored copy's path relative to the
/// machine folder, which is what a RestoreRequest takes.
/// </summary>
public sealed record RestoreSnapshotFile(
    string DisplayPath,
    string RelativePath,
    long Length,
    DateTimeOffset LastWriteUtc,
    DateTimeOffset FirstSavedUtc);
