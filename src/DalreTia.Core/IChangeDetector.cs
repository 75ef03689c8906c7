namespace DalreTia.Core;

/// <summary>
/// Compares two <see cref="FileFingerprint"/>s for the same relative path and decides
/// what (if anything) changed.
/// </summary>
public interface IChangeDetector
{
    /// <summary>
    /// Either argument may be null, standing for a file absent on that side.
    /// </summary>
    FileChangeKind Detect(FileFingerprint? previous, FileFingerprint? current);
}
