// Stand-in for Volume Shadow Copy, which these machines lack: a snapshot is a plain copy of the source
// folder, taken before the backup reads it and deleted when the lease is disposed.
using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Service;

public sealed class CopySnapshotProvider : ISnapshotProvider {
    private sealed record Lease(string OriginalRoot, string SnapshotRoot) : ISnapshotLease {
        public ValueTask DisposeAsync() { Delete(SnapshotRoot); return ValueTask.CompletedTask; }
    }
    private readonly string snapshotsFolder;
    /// <summary>
    /// Copies left by an interrupted run are deleted here.
    /// </summary>
    public CopySnapshotProvider(string snapshotsFolder) {
        this.snapshotsFolder = snapshotsFolder;
        Delete(snapshotsFolder);
    }
    /// <summary>
    /// Copies the source's files with their last write times, which the backup compares; links are not
    /// followed. A copy that can't be made is removed and gives null.
    /// </summary>
    public async Task<ISnapshotLease?> TryCreateAsync(string sourceRoot, CancellationToken cancellationToken = default) {
        var snapshotRoot = Path.Combine(snapshotsFolder, Guid.NewGuid().ToString("N"));
        try {
            await Task.Run(() => Copy(new DirectoryInfo(sourceRoot), snapshotRoot, cancellationToken), cancellationToken);
            return new Lease(sourceRoot, snapshotRoot);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Delete(snapshotRoot);
            return null;
        } catch {
            Delete(snapshotRoot);
            throw;
        }
    }
    private static void Copy(DirectoryInfo source, string target, CancellationToken cancellationToken) {
        Directory.CreateDirectory(target);
        foreach (var entry in source.GetFileSystemInfos()) {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(target, entry.Name);
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            if (entry is DirectoryInfo folder) Copy(folder, path, cancellationToken);
            else if (entry is FileInfo file) {
                file.CopyTo(path);
                File.SetLastWriteTimeUtc(path, file.LastWriteTimeUtc);
            }
        }
    }
    // A copy that can't be deleted now is deleted when the service next starts.
    private static void Delete(string path) => BackupRunner.TryDeleteDirectory(path);
}
