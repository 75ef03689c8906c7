namespace DalreTia.Engine;

/// <summary>
/// A scan is authoritative only when nothing was skipped unexpectedly, so missing files can be
/// trusted as deletions.
/// </summary>
internal sealed record ScanResult(
    IReadOnlyList<ScannedFile> Files,
    IReadOnlyList<SkippedFile> Skipped,
    bool Authoritative);
