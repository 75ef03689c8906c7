/*
 * Reports a file as added when it has no earlier fingerprint, and unchanged when length matches
 * and write times differ by under one second.
 */
using DalreTia.Core;

namespace DalreTia.Engine;

public sealed class MetadataChangeDetector : IChangeDetector
{
    public FileChangeKind Detect(FileFingerprint? previous, FileFingerprint current)
        => previous is null ? FileChangeKind.Added
         : previous.Length == current.Length &&
           Math.Abs((previous.LastWriteUtc - current.LastWriteUtc).TotalSeconds) < 1
            ? FileChangeKind.Unchanged : FileChangeKind.Changed;
}
