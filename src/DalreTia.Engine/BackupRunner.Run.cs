/*
 * Carries out one backup run onto the drive. It first rolls back journals left by interrupted
 * runs, then scans the sources against the stored index. It stops without changes on destination
 * conflicts, too many changed or deleted files, or too little free space. Each changed file is
 * staged, optionally verified, its old copy moved into a version folder and the new one published,
 * with every state journalled before the next step. The manifest, new index and job record are
 * saved before the journal is deleted; on cancellation the journalled operations are undone
 * instead.
 */
namespace DalreTia.Engine;

using System.Text.Json;
using DalreTia.Core;

public sealed partial class BackupRunner
{
    /// <summary>
    /// Baselines smaller than this never count as an unusual change.
    /// </summary>
    private const int UnusualChangeMinimumFiles = 20;

    private async Task<BackupRunResult> RunCoreAsync(BackupRunRequest request, CancellationToken cancellationToken, IProgress<BackupProgress>? progress)
    {
        var backupId = Guid.NewGuid();
        var startedUtc = _clock.UtcNow;
        var layout = new BackupLayout(request);
        var journalPath = layout.JournalPath(backupId);
        var operations = new List<JournalOperation>();
        // Stays null until the scan finishes, so a run cancelled earlier records its manifest as
        // not authoritative.
        ScanResult? scan = null;
        // Each state change is journalled before the next step touches the drive.
        async Task<JournalOperation> AdvanceAsync(JournalOperation operation, JournalOperationState state)
        {
            // Replaces the last entry of operations, so this is only called for the operation the
            // loop added most recently; the updated copy is both stored there and returned.
            ReplaceLast(operations, operation = operation with { State = state, UpdatedUtc = _clock.UtcNow });
            await WriteJournalAsync(journalPath, backupId, operations, cancellationToken);
            return operation;
        }
        progress?.Report(new BackupProgress(0, "Preparing", "Preparing the backup drive."));
        CreateLayout(layout);
        using var destinationLock = AcquireDestinationFileLock(layout);
        try
        {
            await WriteQuickStartPdfAsync(layout, cancellationToken);
            // A journal left by an interrupted run is undone before anything else touches the drive.
            foreach (var interrupted in Directory.GetFiles(Path.GetDirectoryName(journalPath)!, "*.json"))
            {
                JournalDocument journal;
                await using (var stream = File.OpenRead(interrupted))
                    journal = await JsonSerializer.DeserializeAsync<JournalDocument>(stream, JsonOptions, cancellationToken) ?? throw new InvalidDataException("An interrupted backup's journal is empty.");
                await RollbackAsync(journal.Operations.ToList(), interrupted, cancellationToken);
            }
            var retention = new HistoryRetentionService();
            await retention.RecoverAsync(layout, cancellationToken);

            progress?.Report(new BackupProgress(5, "Scanning", "Looking for new and changed files."));
            var baseline = await _stateStore.ReadCurrentIndexAsync(request.Profile.Id, request.Marker.DestinationId, cancellationToken);
            scan = await SourceScanner.ScanAsync(request.Profile.Sources, cancellationToken);
            IReadOnlyList<PlanItem> plan = BuildPlan(request.Profile, layout, baseline, scan);
            if (request.Profile.VerificationMode == VerificationMode.Full)
                plan = await DetectContentChangesAsync(plan, cancellationToken);
            var work = plan.Where(static item => item.Change is FileChangeKind.Added or FileChangeKind.Changed or FileChangeKind.Deleted).ToList();

            progress?.Report(new BackupProgress(15, "Checking", "Checking the backup drive."));
            // In Full mode every planned item, unchanged ones included, is checked for outside
            // changes; otherwise only the items about to be touched are checked.
            var conflicts = await FindDestinationConflictsAsync(request.Profile.VerificationMode == VerificationMode.Full ? plan : work, cancellationToken);
            if (conflicts.Count > 0)
                return await FinishWithoutChangesAsync(request, layout, backupId, startedUtc, BackupJobStatus.Failed, conflicts, scan, false, "Files on the backup drive were changed outside the application, so nothing was backed up.", cancellationToken);

            // Only files of this profile's sources count towards the baseline's size.
            var baselineFiles = baseline.Keys.Count(key => ParseIndexKey(request.Profile, key) is not null);
            var risky = work.Where(static item => item.Change is FileChangeKind.Changed or FileChangeKind.Deleted).ToList();
            // For example, with 40 baseline files, 21 changed or deleted items give 42 > 40 and
            // the run stops for review, while 20 give 40 and it goes ahead. With 19 baseline files
            // it never stops here, and the check is skipped once the user has confirmed.
            if (!request.ConfirmUnusualChanges && baselineFiles >= UnusualChangeMinimumFiles && risky.Count * 2 > baselineFiles)
                return await FinishWithoutChangesAsync(request, layout, backupId, startedUtc, BackupJobStatus.NeedsReview, risky.Select(item => Entry(item)).ToList(), scan, true, "More than half of the backed-up files would be changed or deleted. Check your folders, then start the backup again to confirm.", cancellationToken);

            var required = EstimateRequiredBytes(work);
            // Pruning runs before the space check, so old history may already be removed when the
            // run then stops for lack of space.
            var cleanup = await retention.PruneAsync(request, layout, required, cancellationToken);
            if (required > cleanup.EstimatedFreeBytes - request.Profile.EffectiveRetention.SafeFreeSpaceReserve(request.Destination.TotalCapacity))
                return await FinishWithoutChangesAsync(request, layout, backupId, startedUtc, BackupJobStatus.Failed, [], scan, false, "There is not enough free space on the backup drive for this backup.", cancellationToken);

            // A working copy of the baseline. It is updated per file and saved only after the
            // loop, so a cancelled run leaves the stored index as it was.
            var index = new Dictionary<string, FileFingerprint>(baseline, StringComparer.OrdinalIgnoreCase);
            var entries = new List<ManifestEntry>();
            long bytesCopied = 0;
            var errorCount = 0;
            for (var position = 0; position < work.Count; position++)
            {
                var item = work[position];
                // Integer arithmetic keeps copying between 20 and 94 percent: with 4 items,
                // position 2 gives 20 + 150 / 4 = 57. An empty work list skips the loop, so there
                // is no division by zero.
                progress?.Report(new BackupProgress(20 + 75 * position / work.Count, "Copying", $"Backing up {item.RelativePath}"));
                // Names the stage that failed, for the manifest entry written in the catch block.
                var step = "Copy";
                try
                {
                    var versionId = Guid.NewGuid();
                    var operation = NewOperation(item) with { StagingPath = Path.Combine(layout.StagingRoot(backupId), $"{Guid.NewGuid():N}.partial") };
                    if (item.Change != FileChangeKind.Added)
                        operation = operation with { VersionPath = VersionPath(layout, item.Source, item.RelativePath, item.Baseline!.LastWriteUtc, versionId) };
                    operations.Add(operation);
                    // The operation, with its staging and version paths, is journalled before any
                    // file moves, so a rollback can find both.
                    await WriteJournalAsync(journalPath, backupId, operations, cancellationToken);
                    string? hash = null;
                    if (item.Change != FileChangeKind.Deleted)
                    {
                        var scanned = item.Scanned!;
                        var resumePath = layout.ResumePath(item.Source, item.RelativePath, scanned.Fingerprint);
                        var reused = await ResumableFileCopy.CopyWithRetriesAsync(scanned.FullPath, resumePath, request.Profile.MaximumCopyRetries, cancellationToken);
                        // Bytes reused from an earlier partial copy are not counted: a 100 MB file
                        // with 60 MB reused adds 40 MB.
                        bytesCopied += scanned.Fingerprint.Length - reused;
                        Directory.CreateDirectory(layout.StagingRoot(backupId));
                        File.Move(resumePath, operation.StagingPath);
                        // The copy keeps the source's write time, which later runs compare against.
                        File.SetLastWriteTimeUtc(operation.StagingPath, scanned.Fingerprint.LastWriteUtc.UtcDateTime);
                        operation = await AdvanceAsync(operation, JournalOperationState.Staged);
                        if (request.Profile.VerificationMode != VerificationMode.Fast)
                        {
                            step = "Verify";
                            hash = await FileVerification.HashAsync(operation.StagingPath, cancellationToken);
                            // The staged copy is compared with the scanned hash, or with a fresh
                            // hash of the source when the scan had none. In Fast mode no hash is
                            // made and hash stays null.
                            if (!string.Equals(hash, scanned.Fingerprint.Sha256 ?? await FileVerification.HashAsync(scanned.FullPath, cancellationToken), StringComparison.OrdinalIgnoreCase))
                                throw new IOException("The copy on the backup drive does not match the original file.");
                        }
                    }
                    if (item.Change != FileChangeKind.Added)
                    {
                        step = "Preserve";
                        Directory.CreateDirectory(Path.GetDirectoryName(operation.VersionPath)!);
                        // The current copy is moved, not copied, into the version path; for a
                        // deleted file this is the only change on the drive.
                        File.Move(item.CurrentPath, operation.VersionPath);
                        operation = await AdvanceAsync(operation, JournalOperationState.OldVersionPreserved);
                    }
                    if (item.Change != FileChangeKind.Deleted)
                    {
                        step = "Publish";
                        Directory.CreateDirectory(Path.GetDirectoryName(item.CurrentPath)!);
                        // For a changed file the old copy has just been moved away. For an added
                        // one, a file already at this path makes File.Move throw IOException,
                        // which is handled as a failure of this file.
                        File.Move(operation.StagingPath, item.CurrentPath);
                        operation = await AdvanceAsync(operation, JournalOperationState.Published);
                        // The stored fingerprint takes the verified hash when one was made,
                        // otherwise whatever hash the scan had.
                        index[item.IndexKey] = item.Scanned!.Fingerprint with { Sha256 = hash ?? item.Scanned.Fingerprint.Sha256 };
                    }
                    else
                    {
                        index.Remove(item.IndexKey);
                    }
                    await AdvanceAsync(operation, JournalOperationState.Completed);
                    entries.Add(Entry(item, hash, item.Change == FileChangeKind.Added ? null : versionId.ToString("N")));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The failed file's own steps are undone at once, so the run goes on from its
                    // earlier state and the file keeps its baseline.
                    await RollbackAsync([operations[^1]], string.Empty, cancellationToken);
                    // Removing it keeps the failed file out of the next journal write and out of
                    // any later cancellation rollback.
                    operations.RemoveAt(operations.Count - 1);
                    entries.Add(Entry(item, error: exception.Message, change: FileChangeKind.Failed, failureOperation: step, sourcePath: item.Scanned?.FullPath, destinationPath: item.CurrentPath));
                    errorCount++;
                }
            }

            progress?.Report(new BackupProgress(95, "Finalising", "Saving the backup's records."));
            entries.AddRange(SkippedEntries(scan));
            entries.AddRange((request.SnapshotWarnings ?? []).Select(static warning => new ManifestEntry(Guid.Empty, string.Empty, FileChangeKind.Skipped, 0, DateTimeOffset.MinValue, null, Error: warning)));
            var warningCount = entries.Count(static entry => entry.Change == FileChangeKind.Skipped);
            var status = warningCount + errorCount > 0 ? BackupJobStatus.CompletedWithWarnings : BackupJobStatus.Completed;
            var manifest = CreateManifest(request, backupId, startedUtc, status, entries, bytesCopied, warningCount, errorCount, scan.Authoritative, false);
            var manifestPath = await WriteManifestAsync(layout, manifest, cancellationToken);
            await _stateStore.ReplaceCurrentIndexAsync(request.Profile.Id, request.Marker.DestinationId, index, cancellationToken);
            await _stateStore.RecordJobAsync(manifest, manifestPath, cancellationToken);
            // The journal is deleted only after the manifest, index and job record are saved, so a
            // run interrupted before this point leaves it for the next run to find.
            DeleteIfExists(journalPath);
            TryDeleteDirectory(layout.StagingRoot(backupId));
            progress?.Report(new BackupProgress(100, "Completed", "The backup is complete."));
            return Result(manifest, manifestPath, true, status == BackupJobStatus.Completed
                ? "The backup is complete."
                : $"The backup finished with {warningCount} warning(s) and {errorCount} error(s).");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rollback and the cancelled job record use CancellationToken.None so they finish
            // despite the cancellation. Whether every operation was undone becomes the result's
            // safe-to-disconnect flag.
            var safe = await RollbackAsync(operations, journalPath, CancellationToken.None);
            TryDeleteDirectory(layout.StagingRoot(backupId));
            // A cancelled run records no entries and zero counts, and the stored index is not
            // replaced.
            var manifest = CreateManifest(request, backupId, startedUtc, BackupJobStatus.Cancelled, [], 0, 0, 0, scan?.Authoritative ?? false, false);
            var manifestPath = await WriteManifestAsync(layout, manifest, CancellationToken.None);
            await _stateStore.RecordJobAsync(manifest, manifestPath, CancellationToken.None);
            return Result(manifest, manifestPath, safe, safe
                ? "The backup was cancelled and its partial work was undone."
                : "The backup was cancelled, but some of its partial work could not be undone. It will be finished at the next backup.");
        }
    }
}
