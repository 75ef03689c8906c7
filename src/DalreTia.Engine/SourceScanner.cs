using System.Security;
using DalreTia.Core;

namespace DalreTia.Engine;

internal static class SourceScanner
{
    /// <summary>
    /// Lists every file under the enabled sources with its length and last write time. Links are
    /// never followed, and a folder that can't be read is skipped and makes the scan not
    /// authoritative.
    /// </summary>
    public static Task<ScanResult> ScanAsync(IEnumerable<BackupSource> sources, CancellationToken cancellationToken)
        => Task.Run(() => Scan(sources, cancellationToken), cancellationToken);

    private static ScanResult Scan(IEnumerable<BackupSource> sources, CancellationToken cancellationToken)
    {
        var files = new List<ScannedFile>();
        var skipped = new List<SkippedFile>();
        foreach (var source in sources.Where(static source => source.Enabled))
        {
            var root = Path.GetFullPath(source.RootPath);
            var pending = new Stack<DirectoryInfo>([new DirectoryInfo(root)]);
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var directory = pending.Pop();
                FileSystemInfo[] entries;
                try { entries = directory.GetFileSystemInfos(); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // A missing or unreadable root is skipped with an empty path, so that every
                    // earlier copy of the source is kept.
                    skipped.Add(new SkippedFile(source, Relative(root, directory.FullName), exception.Message, false));
                    continue;
                }
                foreach (var entry in entries)
                {
                    var relativePath = Relative(root, entry.FullName);
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        skipped.Add(new SkippedFile(source, relativePath, "Links are not followed.", true));
                    else if (entry is DirectoryInfo folder)
                        pending.Push(folder);
                    else if (entry is FileInfo file)
                        files.Add(new ScannedFile(source, relativePath, file.FullName, new FileFingerprint(file.Length, new DateTimeOffset(file.LastWriteTimeUtc))));
                }
            }
        }
        return new ScanResult(files, skipped, skipped.All(static item => item.ExpectedExclusion));
    }

    private static string Relative(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        return relative == "." ? string.Empty : relative;
    }
}
