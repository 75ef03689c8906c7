/*
 * Builds restore information for one machine folder from the JSON backup records under
 * ".BackupApp\manifests". ReadManifestsAsync keeps only finished backups that have a completion
 * time and sorts them oldest first. GetRestorePointsAsync and FindFilesByNameAsync both build on
 * those records; the filename search filters and ranks the list from GetFilesAsync.
 * FindSourceRoots matches each source ID to its folder by the eight-hex-digit tag in the folder
 * name. FindVersion finds a stored older copy by the version-ID tag at the end of its file name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Core;

namespace DalreTia.Engine;

/// <summary>
/// Reconstructs a chosen backup date's identity and logical tree from the authoritative manifests.
/// </summary>
public sealed partial class RestoreSnapshotCatalog
{
    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive when read, and the converter
    /// reads enums such as Status from their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public async Task<IReadOnlyList<RestorePoint>> GetRestorePointsAsync(
        string machineRoot,
        CancellationToken cancellationToken = default)
    {
        var manifests = await ReadManifestsAsync(machineRoot, cancellationToken);
        // ReadManifestsAsync sorts oldest first, so Reverse lists the newest date first.
        // CompletedUtc has a value here because unfinished records were filtered out.
        return manifests
            .Select(manifest => new RestorePoint(manifest.BackupId, manifest.CompletedUtc!.Value))
            .Reverse()
            .ToArray();
    }

    public async Task<IReadOnlyList<RestoreSnapshotFile>> FindFilesByNameAsync(
        string machineRoot,
        Guid backupId,
        string searchText,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default)
    {
        var query = searchText.Trim();
        // A search of only spaces trims to nothing and is refused.
        if (query.Length == 0)
        {
            throw new ArgumentException("Enter all or part of a filename.", nameof(searchText));
        }

        // Only the file name is matched, not its folders. For the query "report", "report" ranks
        // 0, "Report.txt" ranks 1 and "old-report.txt" ranks 2, and equal ranks sort by full path.
        return (await GetFilesAsync(machineRoot, backupId, includeDeleted, cancellationToken))
            .Where(file => Path.GetFileName(file.DisplayPath).Contains(
                query,
                StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => MatchRank(Path.GetFileName(file.DisplayPath), query))
            .ThenBy(file => file.DisplayPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static int MatchRank(string fileName, string query) =>
        fileName.Equals(query, StringComparison.OrdinalIgnoreCase) ? 0
            : fileName.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1
            : 2;

    private static string? FindVersion(string versionRoot, ManifestEntry entry)
    {
        // The version ID must be 32 hex digits with no dashes; any other form gives null rather
        // than an error.
        if (!Guid.TryParseExact(entry.VersionId, "N", out var versionId))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(entry.LogicalPath);
        // A logical path with no folder part has its copies directly under versionRoot.
        var versionDirectory = string.IsNullOrEmpty(directory)
            ? versionRoot
            : SafePath.CombineRelative(versionRoot, directory);
        if (!Directory.Exists(versionDirectory))
        {
            return null;
        }

        // A stored name carries either the sixteen- or the eight-hex-digit form of the
        // version ID. Never guess between collisions.
        var extension = Path.GetExtension(entry.LogicalPath);
        // For hex "0123456789abcdef…" and ".txt", the suffixes are "[0123456789abcdef].txt" and
        // "[01234567].txt".
        var versionHex = versionId.ToString("N");
        var suffix16 = "[" + versionHex[..16] + "]" + extension;
        var suffix8 = "[" + versionHex[..8] + "]" + extension;
        // Two matches are enough to prove ambiguity, so the rest of the folder is not read.
        var matches = Directory.EnumerateFiles(versionDirectory)
            .Where(path => Path.GetFileName(path).EndsWith(suffix16, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(path).EndsWith(suffix8, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException("An older copy has more than one matching file.");
        }

        // No match returns null; exactly one returns its full path.
        return matches.SingleOrDefault();
    }

    /// <summary>
    /// Maps each source ID seen in any manifest to its folder path relative to the machine root,
    /// such as "alice\Documents [1a2b3c4d]". IDs with no matching folder are left out.
    /// </summary>
    private static Dictionary<Guid, string> FindSourceRoots(
        string machineRoot,
        IReadOnlyList<BackupManifest> manifests)
    {
        // Keys compare case-insensitively, so "1A2B3C4D" and "1a2b3c4d" count as one ID.
        var byHex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The same owner and folder name under both parents gives the same relative path, which is
        // not a conflict.
        foreach (var parentName in new[] { "My Files", "Previous Versions" })
        {
            var parent = Path.Combine(machineRoot, parentName);
            if (!Directory.Exists(parent))
            {
                continue;
            }

            foreach (var ownerPath in Directory.EnumerateDirectories(parent))
            {
                foreach (var rootPath in Directory.EnumerateDirectories(ownerPath))
                {
                    var name = Path.GetFileName(rootPath);
                    var start = name.LastIndexOf('[');
                    if (start < 0 || !name.EndsWith(']'))
                    {
                        continue;
                    }

                    // For "Documents [1a2b3c4d]", the text between the last '[' and the closing
                    // ']' is "1a2b3c4d".
                    var hex = name[(start + 1)..^1];
                    if (hex.Length != 8 || !hex.All(Uri.IsHexDigit))
                    {
                        continue;
                    }

                    var relative = Path.Combine(Path.GetFileName(ownerPath), name);
                    // Any other folder with the same tag stops the whole lookup.
                    if (byHex.TryGetValue(hex, out var existing) && !existing.Equals(relative, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Two source folders have the same backup ID.");
                    }

                    byHex[hex] = relative;
                }
            }
        }

        var byId = new Dictionary<Guid, string>();
        foreach (var sourceId in manifests
            .SelectMany(manifest => manifest.Entries)
            .Select(entry => entry.SourceId)
            .Where(id => id != Guid.Empty)
            .Distinct())
        {
            // Only the first eight hex digits of the ID are compared, which matches the tag length
            // required above.
            if (byHex.TryGetValue(sourceId.ToString("N")[..8], out var root))
            {
                byId.Add(sourceId, root);
            }
        }

        return byId;
    }

    private static async Task<List<BackupManifest>> ReadManifestsAsync(
        string machineRoot,
        CancellationToken cancellationToken)
    {
        var manifestRoot = Path.Combine(machineRoot, ".BackupApp", "manifests");
        // A machine folder with no records folder is treated as damaged, not as having no backups.
        if (!Directory.Exists(manifestRoot))
        {
            throw new InvalidDataException("Backup date records are missing from this drive.");
        }

        var manifests = new List<BackupManifest>();
        foreach (var path in Directory.EnumerateFiles(manifestRoot, "*.json"))
        {
            // Cancellation is checked before each file, so a long list can stop between records.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await using var stream = File.OpenRead(path);
                // A file holding only JSON null becomes an error. That error is not a
                // JsonException, so it passes the catch below unchanged.
                var manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(
                        stream,
                        JsonOptions,
                        cancellationToken)
                    ?? throw new InvalidDataException("A backup date record is empty.");
                // Records for unfinished or failed jobs, or with no completion time, are skipped
                // without error.
                if (manifest.Status is BackupJobStatus.Completed or BackupJobStatus.CompletedWithWarnings
                    && manifest.CompletedUtc.HasValue)
                {
                    manifests.Add(manifest);
                }
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("A backup date record is damaged.", exception);
            }
        }

        // BackupId breaks ties between equal completion times, so the order stays the same from
        // one read to the next.
        return manifests.OrderBy(manifest => manifest.CompletedUtc).ThenBy(manifest => manifest.BackupId).ToList();
    }

    /// <summary>
    /// Per-entry state: the entry, when it was first saved, an optional preservation entry, an
    /// optional later change and an optional deletion time.
    /// </summary>
    private sealed record SnapshotState(
        ManifestEntry Entry,
        DateTimeOffset FirstSavedUtc,
        ManifestEntry? Preservation,
        FileChangeKind? LaterChange,
        DateTimeOffset? DeletedUtc);
}
