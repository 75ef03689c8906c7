/*
 * Runs one backup to a destination. RunAsync validates the request and takes a per-destination
 * gate that fails fast instead of queuing. RunLockedAsync, when a snapshot provider exists, swaps
 * each enabled source's root for a snapshot root, then hands the request to RunCoreAsync. The
 * helpers build a plan by comparing a source scan with a baseline index keyed by source Id and
 * relative path, refine unchanged items by hashing, and detect destination copies altered outside
 * the runner. They also undo journaled operations newest first and write the journal and manifest
 * as indented JSON through AtomicJson.
 */
namespace DalreTia.Engine;

using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Core;

public sealed partial class BackupRunner : IBackupRunner
{
    /// <summary>
    /// Static, so every BackupRunner in the process shares one gate per destination Id.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> DestinationLocks = new();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and enums are written as
    /// names; the journal and the manifest both use these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private IBackupStateStore _stateStore;
    private ISnapshotProvider? _snapshotProvider;
    private readonly IClock _clock;

    /// <summary>
    /// Without a clock, SystemClock is used; without a snapshot provider, sources are read from
    /// their live roots.
    /// </summary>
    public BackupRunner(IBackupStateStore stateStore, IClock? clock = null, ISnapshotProvider? snapshotProvider = null)
    {
        _stateStore = stateStore;
        _snapshotProvider = snapshotProvider;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// Validation runs before the gate is taken, so a bad request throws without holding the lock.
    /// The gate is released in finally only after a successful wait, so a failed or cancelled run
    /// never leaves the destination locked.
    /// </summary>
    public async Task<BackupRunResult> RunAsync(BackupRunRequest request, CancellationToken cancellationToken = default, IProgress<BackupProgress>? progress = null)
    {
        Validate(request);
        // GetOrAdd may run the factory more than once under a race, but every caller gets the
        // single stored semaphore.
        var gate = DestinationLocks.GetOrAdd(request.Marker.DestinationId, static _ => new SemaphoreSlim(1, 1));
        // A zero timeout makes WaitAsync return false at once when another run holds the gate, so
        // a second concurrent run to the same destination throws instead of waiting.
        if (!await gate.WaitAsync(TimeSpan.Zero, cancellationToken)) throw new InvalidOperationException("A backup is already running to this destination.");
        try { return await RunLockedAsync(request, cancellationToken, progress); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Leases stay open for the whole of RunCoreAsync and are disposed in reverse creation order in
    /// finally, even when the run throws.
    /// </summary>
    private async Task<BackupRunResult> RunLockedAsync(BackupRunRequest request, CancellationToken cancellationToken, IProgress<BackupProgress>? progress)
    {
        var leases = new List<ISnapshotLease>();
        try
        {
            if (_snapshotProvider is null)
                return await RunCoreAsync(request, cancellationToken, progress);
            // An unavailable snapshot is a warning for that source, not a whole-backup mode switch.
            var sources = new List<BackupSource>();
            var snapshotWarnings = new List<string>();
            foreach (var source in request.Profile.Sources)
            {
                // Disabled sources get no lease and no warning; they pass through unchanged.
                var lease = source.Enabled ? await _snapshotProvider.TryCreateAsync(source.RootPath, cancellationToken) : null;
                if (lease is null)
                {
                    sources.Add(source);
                    if (source.Enabled)
                        snapshotWarnings.Add($"A snapshot was unavailable for {source.FriendlyName}; accessible files were copied directly.");
                    continue;
                }
                leases.Add(lease);
                // Only RootPath changes, and the source Id is kept, so index keys, which
                // ParseIndexKey resolves by source Id, still match the baseline.
                sources.Add(source with { RootPath = lease.SnapshotRoot });
            }
            return await RunCoreAsync(request with { Profile = request.Profile with { Sources = sources }, SnapshotWarnings = snapshotWarnings }, cancellationToken, progress);
        }
        finally { foreach (var lease in leases.AsEnumerable().Reverse()) await lease.DisposeAsync(); }
    }

    /// <summary>
    /// Records a run that copied nothing. Every entry counts as a warning when the status is
    /// NeedsReview and as an error when it is Failed. For example, 3 entries with Failed give 0
    /// warnings and 3 errors. The manifest is written before the state store records it, and the
    /// result reports safe as true.
    /// </summary>
    private async Task<BackupRunResult> FinishWithoutChangesAsync(
        BackupRunRequest request,
        BackupLayout layout,
        Guid backupId,
        DateTimeOffset startedUtc,
        BackupJobStatus status,
        IReadOnlyList<ManifestEntry> entries,
        ScanResult scan,
        bool unusual,
        string message,
        CancellationToken cancellationToken)
    {
        var manifest = CreateManifest(request, backupId, startedUtc, status, entries, 0, status == BackupJobStatus.NeedsReview ? entries.Count : 0, status == BackupJobStatus.Failed ? entries.Count : 0, scan.Authoritative, unusual);
        var manifestPath = await WriteManifestAsync(layout, manifest, cancellationToken);
        await _stateStore.RecordJobAsync(manifest, manifestPath, cancellationToken);
        return Result(manifest, manifestPath, true, message);
    }

    /// <summary>
    /// Each scanned file becomes Added when the baseline lacks its key, Unchanged when Same holds,
    /// or Changed otherwise. Baseline keys the scan did not see then become Deleted, unless a
    /// skipped path covers them or their source is no longer an enabled source.
    /// </summary>
    private static List<PlanItem> BuildPlan(BackupProfile profile, BackupLayout layout, IReadOnlyDictionary<string, FileFingerprint> baseline, ScanResult scan)
    {
        var plan = new List<PlanItem>();
        // Keys differing only by letter case count as already seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in scan.Files)
        {
            var key = BackupLayout.IndexKey(file.Source, file.RelativePath);
            seen.Add(key);
            baseline.TryGetValue(key, out var previous);
            var change = previous is null ? FileChangeKind.Added : Same(previous, file.Fingerprint) ? FileChangeKind.Unchanged : FileChangeKind.Changed;
            plan.Add(new PlanItem(file.Source, file.RelativePath, key, layout.CurrentPath(file.Source, file.RelativePath), file, previous, change));
        }
        // ToDictionary throws if two enabled sources share an Id.
        var currentSources = profile.Sources.Where(static source => source.Enabled).ToDictionary(static source => source.Id);
        foreach (var missing in baseline)
        {
            if (seen.Contains(missing.Key) || IsCoveredBySkip(missing.Key, scan.Skipped)) continue;
            var parsed = ParseIndexKey(currentSources, missing.Key);
            // A key of a disabled or removed source parses to null, so its files are never planned
            // as deletions.
            if (parsed is null) continue;
            plan.Add(new PlanItem(parsed.Value.Source, parsed.Value.RelativePath, missing.Key, layout.CurrentPath(parsed.Value.Source, parsed.Value.RelativePath), null, missing.Value, FileChangeKind.Deleted));
        }
        return plan;
    }

    /// <summary>
    /// Checks the destination copy of each plan item. A missing copy is a conflict only when the
    /// baseline says one should exist. An existing file at an Added path is unmanaged. Otherwise a
    /// size change or a write time more than 3 seconds off marks an outside edit. Content is
    /// rehashed only when DetectContentChangesAsync has not already validated it, a baseline hash
    /// exists and the baseline is at most 512 MiB. Larger files are judged by size and time alone.
    /// </summary>
    private static async Task<List<ManifestEntry>> FindDestinationConflictsAsync(IEnumerable<PlanItem> plan, CancellationToken cancellationToken)
    {
        var conflicts = new List<ManifestEntry>();
        foreach (var item in plan)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(item.CurrentPath))
            {
                if (item.Baseline is not null)
                    conflicts.Add(Entry(item, error: "The managed current copy is unexpectedly missing.", change: FileChangeKind.Conflict));
            }
            else if (item.Change == FileChangeKind.Added)
                conflicts.Add(Entry(item, error: "An unmanaged file already occupies the destination path.", change: FileChangeKind.Conflict));
            else
            {
                var file = new FileInfo(item.CurrentPath);
                if (item.Baseline is not null
                    && (file.Length != item.Baseline.Length || Math.Abs((file.LastWriteTimeUtc - item.Baseline.LastWriteUtc.UtcDateTime).TotalSeconds) > 3))
                    conflicts.Add(Entry(item, error: "The managed backup copy was edited outside the application.", change: FileChangeKind.Conflict));
                else if (!item.DestinationContentValidated
                    && item.Baseline?.Sha256 is not null
                    && item.Baseline.Length <= 512L * 1024 * 1024
                    && !string.Equals(await FileVerification.HashAsync(item.CurrentPath, cancellationToken), item.Baseline.Sha256, StringComparison.OrdinalIgnoreCase))
                    conflicts.Add(Entry(item, error: "The managed backup copy content changed outside the application.", change: FileChangeKind.Conflict));
            }
        }
        return conflicts;
    }

    /// <summary>
    /// Only items planned as Unchanged that have both a scan and a baseline, and whose destination
    /// copy exists, are hashed. The rest pass through as they are.
    /// </summary>
    private static async Task<List<PlanItem>> DetectContentChangesAsync(IReadOnlyList<PlanItem> plan, CancellationToken cancellationToken)
    {
        var checkedPlan = new List<PlanItem>(plan.Count);
        foreach (var item in plan)
        {
            if (item.Change != FileChangeKind.Unchanged || item.Scanned is null || item.Baseline is null || !File.Exists(item.CurrentPath))
            {
                checkedPlan.Add(item);
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();
            string sourceHash;
            // When the source cannot be read, the item is treated as Changed rather than failing
            // the pass.
            try { sourceHash = await FileVerification.HashAsync(item.Scanned.FullPath, cancellationToken); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { checkedPlan.Add(item with { Change = FileChangeKind.Changed }); continue; }
            // The source hash is stored on the scanned fingerprint, so later entries built by
            // Entry carry it.
            var scanned = item.Scanned with { Fingerprint = item.Scanned.Fingerprint with { Sha256 = sourceHash } };
            // With a recorded baseline hash, only the source needs hashing; without one, the
            // destination copy is hashed as well.
            if (item.Baseline.Sha256 is not null)
            {
                checkedPlan.Add(item with { Scanned = scanned, Change = string.Equals(sourceHash, item.Baseline.Sha256, StringComparison.OrdinalIgnoreCase) ? FileChangeKind.Unchanged : FileChangeKind.Changed });
            }
            else
            {
                string destinationHash;
                try { destinationHash = await FileVerification.HashAsync(item.CurrentPath, cancellationToken); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                { checkedPlan.Add(item with { Scanned = scanned, Change = FileChangeKind.Changed }); continue; }
                // The destination hash is recorded and DestinationContentValidated is set, so
                // FindDestinationConflictsAsync does not hash the same file again.
                checkedPlan.Add(item with
                {
                    Scanned = scanned,
                    Baseline = item.Baseline with { Sha256 = destinationHash },
                    Change = string.Equals(sourceHash, destinationHash, StringComparison.OrdinalIgnoreCase) ? FileChangeKind.Unchanged : FileChangeKind.Changed,
                    DestinationContentValidated = true
                });
            }
        }
        return checkedPlan;
    }

    /// <summary>
    /// Equal lengths and write times under one second apart. For example, times 0.7 s apart count
    /// as the same and 1.0 s apart as different.
    /// </summary>
    private static bool Same(FileFingerprint left, FileFingerprint right)
        => left.Length == right.Length && Math.Abs((left.LastWriteUtc - right.LastWriteUtc).TotalSeconds) < 1;

    /// <summary>
    /// Trailing slashes are trimmed so a skipped folder covers its descendants. The "/" in the
    /// prefix test keeps a skip of "Docs" from covering "Docs2/a.txt".
    /// </summary>
    private static bool IsCoveredBySkip(string key, IReadOnlyList<SkippedFile> skipped)
        => skipped.Any(item =>
        {
            var skippedKey = BackupLayout.IndexKey(item.Source, item.RelativePath).TrimEnd('/');
            return key.Equals(skippedKey, StringComparison.OrdinalIgnoreCase) || key.StartsWith(skippedKey + "/", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// Added needs the new size. Changed counts the new size plus the old copy's size, and Deleted
    /// counts the old copy's size. For example, a 10 MB file replacing an 8 MB copy counts 18 MB.
    /// Long overflow throws OverflowException.
    /// </summary>
    private static long EstimateRequiredBytes(IEnumerable<PlanItem> plan)
        => plan.Sum(static item => item.Change switch
        {
            FileChangeKind.Added => item.Scanned!.Fingerprint.Length,
            FileChangeKind.Changed => checked(item.Scanned!.Fingerprint.Length + (item.Baseline?.Length ?? 0)),
            FileChangeKind.Deleted => item.Baseline?.Length ?? 0,
            _ => 0
        });

    /// <summary>
    /// Undoes journaled operations newest first. A staged Added whose staging file is gone has its
    /// current copy removed. A Changed or Deleted operation with an archived version has that
    /// version moved back to the current path. When such an operation had progressed past
    /// preserving or publishing but no archive exists, nothing is touched and the result becomes
    /// unsafe. I/O and access errors also mark it unsafe, but the loop continues.
    /// </summary>
    private static async Task<bool> RollbackAsync(List<JournalOperation> operations, string journalPath, CancellationToken cancellationToken)
    {
        bool safe = true;
        foreach (var operation in operations.AsEnumerable().Reverse())
        {
            try
            {
                if (operation.Change == FileChangeKind.Added && operation.State >= JournalOperationState.Staged && operation.StagingPath is not null && !File.Exists(operation.StagingPath))
                {
                    DeleteIfExists(operation.CurrentPath);
                }
                else if (operation.Change == FileChangeKind.Changed && operation.VersionPath is not null && File.Exists(operation.VersionPath))
                {
                    DeleteIfExists(operation.CurrentPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(operation.CurrentPath)!);
                    File.Move(operation.VersionPath, operation.CurrentPath);
                }
                else if (operation.Change == FileChangeKind.Changed && operation.State >= JournalOperationState.OldVersionPreserved)
                {
                    // The destination may already contain a file with this name.
                    // Never delete or overwrite anything unless recovery has a previous version.
                    safe = false;
                }
                else if (operation.Change == FileChangeKind.Deleted && operation.VersionPath is not null && File.Exists(operation.VersionPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(operation.CurrentPath)!);
                    File.Move(operation.VersionPath, operation.CurrentPath);
                }
                else if (operation.Change == FileChangeKind.Deleted && operation.State >= JournalOperationState.Published)
                {
                    // Never invent an empty replacement path when no archived copy exists.
                    safe = false;
                }

                // Runs after whichever branch matched, or when none did, so leftover staging files
                // are removed in every case.
                DeleteIfExists(operation.StagingPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                safe = false;
            }
        }
        // The journal is removed only when every operation was undone; otherwise the file stays in
        // place.
        if (safe) DeleteIfExists(journalPath);
        await Task.CompletedTask;
        return safe;
    }

    /// <summary>
    /// CreateDirectory creates missing parents and does nothing for folders that exist, so repeat
    /// calls are harmless. The journals folder also brings MetadataRoot into being.
    /// </summary>
    private static void CreateLayout(BackupLayout layout)
    {
        Directory.CreateDirectory(layout.PcBackupsRoot);
        Directory.CreateDirectory(layout.MachineRoot);
        Directory.CreateDirectory(layout.ManifestsRoot);
        Directory.CreateDirectory(Path.Combine(layout.MetadataRoot, "journals"));
    }

    /// <summary>
    /// The resource lookup throws before any file is created. The guide is written to a uniquely
    /// named temporary file with write-through and Flush(true), then moved over any existing guide,
    /// so a reader never sees a partial PDF. The finally block removes the temporary file if the
    /// move did not happen.
    /// </summary>
    private static async Task WriteQuickStartPdfAsync(BackupLayout layout, CancellationToken cancellationToken)
    {
        string path = Path.Combine(layout.PcBackupsRoot, "RENRIDOR Backup - Quick Start Guide.pdf"), temporary = path + $".{Guid.NewGuid():N}.tmp";
        await using var resource = typeof(BackupRunner).Assembly.GetManifestResourceStream("DalreTia.Engine.BackupQuickStart.pdf") ?? throw new InvalidDataException("The backup quick start guide is missing from the application.");
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous)) { await resource.CopyToAsync(output, cancellationToken); await output.FlushAsync(cancellationToken); output.Flush(true); }
            File.Move(temporary, path, true);
            DeleteIfExists(Path.Combine(layout.PcBackupsRoot, "README.txt"));
        }
        finally { DeleteIfExists(temporary); }
    }

    /// <summary>
    /// FileShare.None makes any other open of this file fail while the returned stream is held; the
    /// caller releases the lock by disposing it.
    /// </summary>
    private static FileStream AcquireDestinationFileLock(BackupLayout layout)
        => new FileStream(Path.Combine(layout.MetadataRoot, "destination.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Builds "name - yyyy-MM-dd HHmmss [id].ext" in the source's versions folder. A file name that
    /// SafeSegment rejects becomes "File", and the extension is kept as given. The timestamp is
    /// formatted in its own offset.
    /// </summary>
    private static string VersionPath(BackupLayout layout, BackupSource source, string relativePath, DateTimeOffset timestamp, Guid versionId)
    {
        var folder = layout.VersionsDirectory(source, relativePath);
        var fileName = SafePath.SafeSegment(Path.GetFileNameWithoutExtension(relativePath), "File");
        var extension = Path.GetExtension(relativePath);
        // The "N" format gives 32 hex digits; the first 16 keep the name short while still telling
        // versions with the same timestamp apart.
        var shortVersionId = versionId.ToString("N")[..16];
        return Path.Combine(folder, $"{fileName} - {timestamp:yyyy-MM-dd HHmmss} [{shortVersionId}]{extension}");
    }

    private sealed record JournalDocument(Guid BackupId, IReadOnlyList<JournalOperation> Operations);

    private static async Task WriteJournalAsync(string path, Guid backupId, IReadOnlyList<JournalOperation> operations, CancellationToken cancellationToken)
    {
        await AtomicJson.WriteAsync(path, new JournalDocument(backupId, operations), JsonOptions, cancellationToken);
    }

    private static async Task<string> WriteManifestAsync(BackupLayout layout, BackupManifest manifest, CancellationToken cancellationToken)
    {
        // The name starts with the start time, so manifests sort by time, and the backup Id keeps
        // names unique within the same second.
        var path = Path.Combine(layout.ManifestsRoot, $"{manifest.StartedUtc:yyyyMMdd-HHmmss}-{manifest.BackupId:N}.json");
        await AtomicJson.WriteAsync(path, manifest, JsonOptions, cancellationToken);
        return path;
    }

    /// <summary>
    /// CompletedUtc is read from the clock when the manifest is built, not passed in.
    /// </summary>
    private BackupManifest CreateManifest(BackupRunRequest request, Guid backupId, DateTimeOffset startedUtc, BackupJobStatus status, IReadOnlyList<ManifestEntry> entries, long bytesCopied, int warningCount, int errorCount, bool authoritative, bool unusual)
        => new()
        {
            BackupId = backupId,
            MachineId = request.MachineId,
            MachineName = request.MachineName,
            DestinationId = request.Marker.DestinationId,
            StartedUtc = startedUtc,
            CompletedUtc = _clock.UtcNow,
            Status = status,
            VerificationMode = request.Profile.VerificationMode,
            Entries = entries,
            BytesCopied = bytesCopied,
            WarningCount = warningCount,
            ErrorCount = errorCount,
            SourceScanAuthoritative = authoritative,
            UnusualChangeDetected = unusual
        };

    /// <summary>
    /// Conflict and Skipped entries appear in none of the three change counts.
    /// </summary>
    private static BackupRunResult Result(BackupManifest manifest, string manifestPath, bool safe, string message) => new(
        manifest.BackupId,
        manifest.Status,
        manifestPath,
        manifest.BytesCopied,
        manifest.Entries.Count(static entry => entry.Change == FileChangeKind.Added),
        manifest.Entries.Count(static entry => entry.Change == FileChangeKind.Changed),
        manifest.Entries.Count(static entry => entry.Change == FileChangeKind.Deleted),
        manifest.WarningCount,
        manifest.ErrorCount,
        safe,
        message);

    /// <summary>
    /// Scanned is null for Deleted items and Baseline is null for Added items.
    /// DestinationContentValidated is set only by DetectContentChangesAsync after it hashes the
    /// destination copy.
    /// </summary>
    private sealed record PlanItem(BackupSource Source, string RelativePath, string IndexKey, string CurrentPath, ScannedFile? Scanned, FileFingerprint? Baseline, FileChangeKind Change, bool DestinationContentValidated = false);

    /// <summary>
    /// Every operation starts Planned, with the staging and version paths unset and the clock's
    /// current time.
    /// </summary>
    private JournalOperation NewOperation(PlanItem item) => new(Guid.NewGuid(), item.Source.Id, item.RelativePath, item.Change, JournalOperationState.Planned, null, item.CurrentPath, null, _clock.UtcNow);

    /// <summary>
    /// Overwrites the newest operation with its next state; it throws on an empty list.
    /// </summary>
    private static void ReplaceLast(List<JournalOperation> operations, JournalOperation operation) => operations[^1] = operation;

    /// <summary>
    /// Size, write time and hash come from the scan first, then the baseline. When neither exists,
    /// size is 0 and time is DateTimeOffset.MinValue. An explicit hash or change overrides the
    /// item's own.
    /// </summary>
    private static ManifestEntry Entry(PlanItem item, string? hash = null, string? versionId = null, string? error = null, FileChangeKind? change = null, string? failureOperation = null, string? sourcePath = null, string? destinationPath = null) => new(item.Source.Id, item.RelativePath, change ?? item.Change, item.Scanned?.Fingerprint.Length ?? item.Baseline?.Length ?? 0, item.Scanned?.Fingerprint.LastWriteUtc ?? item.Baseline?.LastWriteUtc ?? DateTimeOffset.MinValue, hash ?? item.Scanned?.Fingerprint.Sha256 ?? item.Baseline?.Sha256, versionId, error, failureOperation, sourcePath, destinationPath);

    /// <summary>
    /// Expected exclusions are left out; other skips become Skipped entries with size 0 and the
    /// reason in the error field.
    /// </summary>
    private static IEnumerable<ManifestEntry> SkippedEntries(ScanResult scan)
        => scan.Skipped.Where(static item => !item.ExpectedExclusion).Select(static item => new ManifestEntry(item.Source.Id, item.RelativePath, FileChangeKind.Skipped, 0, DateTimeOffset.MinValue, null, null, item.Reason, null, null, null));

    /// <summary>
    /// Null or blank paths are ignored, so callers can pass optional staging and version paths
    /// directly.
    /// </summary>
    private static void DeleteIfExists(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Deletes recursively and ignores I/O and access errors; other exceptions still propagate.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Validate(BackupRunRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.MachineId == Guid.Empty) throw new ArgumentException("Machine ID must not be empty.", nameof(request));
        if (request.Marker.DestinationId == Guid.Empty) throw new ArgumentException("Destination ID must not be empty.", nameof(request));
        if (!Directory.Exists(request.Destination.RootPath)) throw new DirectoryNotFoundException("The backup drive is not connected.");
        if (request.Profile.Sources.Count == 0) throw new InvalidOperationException("At least one source is required.");
        // The separator appended below keeps "E:\BackupsOld" from counting as inside "E:\Backups",
        // while "E:\Backups\Work" is rejected. Only enabled sources are checked.
        var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Destination.RootPath));
        foreach (var source in request.Profile.Sources.Where(static source => source.Enabled))
        {
            var sourceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source.RootPath));
            if (sourceRoot.Equals(destination, StringComparison.OrdinalIgnoreCase) || sourceRoot.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A backup destination cannot also be a source.");
        }
    }

    /// <summary>
    /// Looks up against every profile source, disabled ones included; duplicate Ids throw.
    /// </summary>
    private static (BackupSource Source, string RelativePath)? ParseIndexKey(BackupProfile profile, string key)
        => ParseIndexKey(profile.Sources.ToDictionary(static source => source.Id), key);

    /// <summary>
    /// Keys look like "&lt;source Id in N format&gt;/&lt;relative path with / separators&gt;". It
    /// returns null when there is no slash, the slash comes first, the Id is not in N format or no
    /// source has that Id. For example, "&lt;id&gt;/Docs/a.txt" gives that source and "Docs\a.txt"
    /// on Windows.
    /// </summary>
    private static (BackupSource Source, string RelativePath)? ParseIndexKey(IReadOnlyDictionary<Guid, BackupSource> sources, string key)
    {
        var separator = key.IndexOf('/');
        if (separator <= 0 || !Guid.TryParseExact(key[..separator], "N", out var sourceId) || !sources.TryGetValue(sourceId, out var source))
            return null;
        return (source, key[(separator + 1)..].Replace('/', Path.DirectorySeparatorChar));
    }
}
