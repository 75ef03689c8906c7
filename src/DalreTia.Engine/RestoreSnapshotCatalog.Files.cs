using DalreTia.Core;

namespace DalreTia.Engine;

public sealed partial class RestoreSnapshotCatalog
{
    /// <summary>
    /// Rebuilds the files as they stood on one backup date. A file that a later backup changed or
    /// deleted is read from the older copy that the later backup preserved; otherwise from its
    /// current copy under "My Files". With includeDeleted, files deleted by that date are listed
    /// too, read from the copy their deletion preserved.
    /// </summary>
    public async Task<IReadOnlyList<RestoreSnapshotFile>> GetFilesAsync(
        string machineRoot,
        Guid backupId,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default)
    {
        var manifests = await ReadManifestsAsync(machineRoot, cancellationToken);
        var chosen = manifests.FindIndex(manifest => manifest.BackupId == backupId);
        if (chosen < 0)
        {
            throw new InvalidDataException("That backup date is not on this drive.");
        }

        var states = new Dictionary<string, SnapshotState>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < manifests.Count; index++)
        {
            var completedUtc = manifests[index].CompletedUtc!.Value;
            foreach (var entry in manifests[index].Entries)
            {
                var key = $"{entry.SourceId:N}/{entry.LogicalPath}";
                states.TryGetValue(key, out var state);
                if (index <= chosen)
                {
                    // Up to the chosen date, the newest saved entry gives the content, and a
                    // deletion marks the file as gone from then on.
                    if (entry.Change is FileChangeKind.Added or FileChangeKind.Changed)
                    {
                        var firstSavedUtc = state is null || state.DeletedUtc is not null ? completedUtc : state.FirstSavedUtc;
                        states[key] = new SnapshotState(entry, firstSavedUtc, null, null, null);
                    }
                    else if (entry.Change == FileChangeKind.Deleted && state is not null)
                    {
                        states[key] = state with { Preservation = entry, LaterChange = entry.Change, DeletedUtc = completedUtc };
                    }
                }
                else if (entry.Change is FileChangeKind.Changed or FileChangeKind.Deleted
                    && state is { LaterChange: null })
                {
                    // The first later change preserved the content as it stood on the chosen date.
                    states[key] = state with { Preservation = entry, LaterChange = entry.Change };
                }
            }
        }

        var sourceRoots = FindSourceRoots(machineRoot, manifests);
        var files = new List<RestoreSnapshotFile>();
        foreach (var state in states.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((state.DeletedUtc is not null && !includeDeleted) || !sourceRoots.TryGetValue(state.Entry.SourceId, out var sourceRoot))
            {
                continue;
            }

            string relativePath;
            if (state.Preservation is null)
            {
                relativePath = Path.Combine("My Files", sourceRoot, state.Entry.LogicalPath);
            }
            else
            {
                // A version that retention has since removed can no longer be restored.
                var version = FindVersion(Path.Combine(machineRoot, "Previous Versions", sourceRoot), state.Preservation);
                if (version is null)
                {
                    continue;
                }

                relativePath = Path.GetRelativePath(machineRoot, version);
            }

            files.Add(new RestoreSnapshotFile(
                Path.Combine(Path.GetFileName(sourceRoot), state.Entry.LogicalPath),
                relativePath,
                state.Entry.Length,
                state.Entry.LastWriteUtc,
                state.FirstSavedUtc));
        }

        return files;
    }
}
