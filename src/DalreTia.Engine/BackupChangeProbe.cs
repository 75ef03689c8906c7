/*
 * Decides whether a profile's sources differ from the stored index for one destination by scanning
 * them and comparing entries by index key. A new file, a metadata change, or a hash mismatch
 * counts as a change. So does a baseline entry absent from the scan that no skipped path covers.
 */
using DalreTia.Core;

namespace DalreTia.Engine;

public sealed class BackupChangeProbe
{
    private readonly IBackupStateStore stateStore;
    public BackupChangeProbe(IBackupStateStore stateStore) { this.stateStore = stateStore; }
    public async Task<bool> HasChangesAsync(BackupProfile profile, Guid destinationId, CancellationToken cancellationToken = default)
    {
        var baseline = await stateStore.ReadCurrentIndexAsync(profile.Id, destinationId, cancellationToken);
        var scan = await SourceScanner.ScanAsync(profile.Sources, cancellationToken);
        // A non-authoritative scan reports no changes.
        if (!scan.Authoritative) return false;
        var current = scan.Files.ToDictionary(f => BackupLayout.IndexKey(f.Source, f.RelativePath), StringComparer.OrdinalIgnoreCase);
        foreach (var pair in current)
        {
            if (!baseline.TryGetValue(pair.Key, out var old) || new MetadataChangeDetector().Detect(old, pair.Value.Fingerprint) != FileChangeKind.Unchanged) return true;
            // Only baseline entries with a stored hash get their file re-read and hashed.
            if (old.Sha256 is not null && !string.Equals(old.Sha256, await FileVerification.HashAsync(pair.Value.FullPath, cancellationToken), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return baseline.Keys.Any(key => !current.ContainsKey(key) && !scan.Skipped.Any(skipped =>
        {
            // Trimming the trailing slash lets a skipped directory cover its children: skip
            // "id/Docs" matches "id/Docs/a.txt" but not "id/Docs2/a.txt".
            var skip = BackupLayout.IndexKey(skipped.Source, skipped.RelativePath).TrimEnd('/');
            return key.Equals(skip, StringComparison.OrdinalIgnoreCase) || key.StartsWith(skip + "/", StringComparison.OrdinalIgnoreCase);
        }));
    }
}
