using DalreTia.Core;

namespace DalreTia.Engine;

/// <summary>
/// A file or folder the scan left out. An empty RelativePath stands for the whole source.
/// </summary>
internal sealed record SkippedFile(
    BackupSource Source,
    string RelativePath,
    string Reason,
    bool ExpectedExclusion);
