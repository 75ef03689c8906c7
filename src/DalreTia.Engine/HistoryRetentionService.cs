/*
 * Deletes previous-version files picked by a retention planner, and uses a journal so that an
 * interrupted deletion can be finished or undone. PruneAsync first runs RecoverAsync. It then
 * reads the set of IDs already removed and scans the completed manifests to match each version ID
 * to exactly one file on disk. Next it asks RetentionPlanner which versions to drop and removes
 * them one at a time. For each one it writes the journal, moves the file to trash, records the ID
 * as removed, and then deletes the trash file and the journal. Before any move, every path is
 * checked to lie under Previous Versions or retention-trash with no reparse point in it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Core;

namespace DalreTia.Engine;

/// <summary>
/// RemovedBytes adds up the planner's AllocatedBytes for each removed version, and
/// EstimatedFreeBytes adds that sum to the destination's reported available capacity, without
/// subtracting pending bytes.
/// </summary>
internal sealed record RetentionCleanupResult(int RemovedCount, long RemovedBytes, long EstimatedFreeBytes);

internal sealed class HistoryRetentionService
{
    private sealed record PruneJournal(Guid VersionId, string OriginalPath, string TrashPath);
    /// <summary>
    /// Web defaults match property names in camelCase without regard to case, and the enum
    /// converter reads and writes enum values, such as manifest statuses, as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Once the ID is in the removed set the deletion is committed, so only a leftover trash file
    /// is deleted. If the ID is not recorded, a trash copy is moved back. A state that can't be
    /// settled throws and leaves the journal in place.
    /// </summary>
    public async Task RecoverAsync(BackupLayout layout, CancellationToken cancellationToken)
    {
        var journalPath = Path.Combine(layout.MetadataRoot, "retention-journal.json");
        if (!File.Exists(journalPath)) return;
        var journal = await ReadAsync<PruneJournal>(journalPath, cancellationToken)
            ?? throw new InvalidDataException("The retention journal is empty.");
        // The journal's paths are checked before any file is moved or deleted on their behalf.
        ValidateVersionPath(layout, journal.OriginalPath);
        ValidateVersionPath(layout, journal.TrashPath);
        var removed = await ReadRemovedAsync(layout, cancellationToken);
        if (removed.Contains(journal.VersionId))
        {
            if (File.Exists(journal.TrashPath)) File.Delete(journal.TrashPath);
        }
        else if (File.Exists(journal.TrashPath))
        {
            if (File.Exists(journal.OriginalPath))
                throw new InvalidDataException("Both copies of a version exist during retention recovery.");
            File.Move(journal.TrashPath, journal.OriginalPath);
        }
        else if (!File.Exists(journal.OriginalPath))
        {
            throw new InvalidDataException("A version is missing during retention recovery.");
        }
        File.Delete(journalPath);
    }

    public async Task<RetentionCleanupResult> PruneAsync(BackupRunRequest request, BackupLayout layout,
        long pendingBytes, CancellationToken cancellationToken)
    {
        // Recovery must run first, because each removal below overwrites the same journal file.
        await RecoverAsync(layout, cancellationToken);
        var removed = await ReadRemovedAsync(layout, cancellationToken);
        var sources = request.Profile.Sources.ToDictionary(source => source.Id);
        var files = new Dictionary<Guid, (StoredVersion Version, string Path)>();
        // When two manifests name the same version, the first one enumerated wins, because later
        // entries skip IDs already in files.
        foreach (var manifestPath in Directory.EnumerateFiles(layout.ManifestsRoot, "*.json"))
        {
            var manifest = await ReadAsync<BackupManifest>(manifestPath, cancellationToken)
                ?? throw new InvalidDataException("A backup manifest is empty; retention was stopped.");
            if (manifest.MachineId != request.MachineId || manifest.DestinationId != request.Marker.DestinationId)
                throw new InvalidDataException("A backup manifest has an unexpected identity; retention was stopped.");
            // Manifests with any other status add nothing, so their versions are never planned for
            // removal.
            if (manifest.Status is BackupJobStatus.Completed or BackupJobStatus.CompletedWithWarnings)
            {
                foreach (var entry in manifest.Entries.Where(entry => entry.VersionId is not null))
                {
                    if (!Guid.TryParseExact(entry.VersionId, "N", out var versionId))
                        throw new InvalidDataException("A version ID is invalid; retention was stopped.");
                    // Entries whose source is no longer in the profile are skipped and so are
                    // kept.
                    if (removed.Contains(versionId) || files.ContainsKey(versionId) || !sources.TryGetValue(entry.SourceId, out var source)) continue;
                    var directory = layout.VersionsDirectory(source, entry.LogicalPath);
                    if (!Directory.Exists(directory))
                        throw new InvalidDataException("A previous-version folder is missing; retention was stopped.");
                    var hexId = versionId.ToString("N");
                    var extension = Path.GetExtension(entry.LogicalPath);
                    // The name must end in the first 16 or 8 hex digits in brackets plus the
                    // logical extension; for an ID starting 0123456789abcdef and a .txt file,
                    // either "[0123456789abcdef].txt" or "[01234567].txt" matches. Taking two is
                    // enough to tell missing or ambiguous from unique.
                    var paths = Directory.EnumerateFiles(directory)
                        .Where(path => Path.GetFileName(path).EndsWith("[" + hexId[..16] + "]" + extension, StringComparison.OrdinalIgnoreCase) ||
                            Path.GetFileName(path).EndsWith("[" + hexId[..8] + "]" + extension, StringComparison.OrdinalIgnoreCase))
                        .Take(2).ToArray();
                    if (paths.Length != 1)
                        throw new InvalidDataException("A previous version is missing or ambiguous; retention was stopped.");
                    ValidateVersionPath(layout, paths[0]);
                    var info = new FileInfo(paths[0]);
                    files[versionId] = (new StoredVersion(
                        versionId, $"{entry.SourceId:N}/{entry.LogicalPath}",
                        manifest.CompletedUtc ?? manifest.StartedUtc, info.Length), paths[0]);
                }
            }
        }
        // Bytes still to be written are subtracted from free space; with 10 GB available and 3 GB
        // pending, the planner sees 7 GB.
        var result = new RetentionPlanner().Plan(files.Values.Select(item => item.Version).ToArray(),
            request.Profile.EffectiveRetention, DateTimeOffset.UtcNow,
            request.Destination.TotalCapacity, request.Destination.AvailableCapacity - pendingBytes);
        var count = 0;
        long bytes = 0;
        foreach (var version in result.Remove)
        {
            // Cancellation is checked between versions; a cancel inside the steps below leaves the
            // journal for RecoverAsync.
            cancellationToken.ThrowIfCancellationRequested();
            var path = files[version.VersionId].Path;
            var trash = Path.Combine(layout.MetadataRoot, "retention-trash", version.VersionId.ToString("N") + ".pending");
            Directory.CreateDirectory(Path.GetDirectoryName(trash)!);
            var journalPath = Path.Combine(layout.MetadataRoot, "retention-journal.json");
            await AtomicJson.WriteAsync(journalPath, new PruneJournal(version.VersionId, path, trash), JsonOptions, cancellationToken);
            File.Move(path, trash);
            removed.Add(version.VersionId);
            // Writing the removed set is the commit point that RecoverAsync checks; the whole set
            // is rewritten each time.
            await AtomicJson.WriteAsync(RemovedPath(layout), removed, JsonOptions, cancellationToken);
            File.Delete(trash);
            File.Delete(journalPath);
            count++;
            bytes += version.AllocatedBytes;
        }
        return new RetentionCleanupResult(count, bytes, request.Destination.AvailableCapacity + bytes);
    }

    /// <summary>
    /// A missing record means nothing has been removed yet, but a record holding JSON null throws.
    /// </summary>
    private static async Task<HashSet<Guid>> ReadRemovedAsync(BackupLayout layout, CancellationToken cancellationToken) =>
        File.Exists(RemovedPath(layout)) ? await ReadAsync<HashSet<Guid>>(RemovedPath(layout), cancellationToken)
        ?? throw new InvalidDataException("The retention record is empty.") : new();
    private static string RemovedPath(BackupLayout layout) => Path.Combine(layout.MetadataRoot, "removed-versions.json");
    /// <summary>
    /// Only JSON parse errors are wrapped with the file name; I/O errors pass through unchanged.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        try { return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken); }
        catch (JsonException exception)
        { throw new InvalidDataException("Invalid backup metadata: " + Path.GetFileName(path), exception); }
    }

    private static void ValidateVersionPath(BackupLayout layout, string path)
    {
        // The trailing separator stops a sibling folder such as "Previous Versions2" from matching
        // as a prefix.
        var versions = Path.GetFullPath(Path.Combine(layout.MachineRoot, "Previous Versions")) + Path.DirectorySeparatorChar;
        var trash = Path.GetFullPath(Path.Combine(layout.MetadataRoot, "retention-trash")) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(versions, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(trash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Retention metadata points outside the backup.");
        }
        var probe = Path.GetPathRoot(full)!;
        // Every component from the root down is probed; components that don't exist yet are passed
        // over, and any existing one that is a reparse point is refused.
        foreach (var component in full[probe.Length..].Split(Path.DirectorySeparatorChar))
        {
            probe = Path.Combine(probe, component);
            if ((File.Exists(probe) || Directory.Exists(probe)) &&
                File.GetAttributes(probe).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("Retention refuses a reparse point.");
            }
        }
    }
}
