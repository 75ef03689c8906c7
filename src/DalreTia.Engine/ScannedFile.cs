using DalreTia.Core;

namespace DalreTia.Engine;

/// <summary>
/// One file found in a source; RelativePath is relative to the source's root.
/// </summary>
internal sealed record ScannedFile(
    BackupSource Source,
    string RelativePath,
    string FullPath,
    FileFingerprint Fingerprint);
