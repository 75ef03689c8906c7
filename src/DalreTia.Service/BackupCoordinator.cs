/*
 * Runs as a hosted background service that starts backups and tracks their state. ExecuteAsync
 * loops, waking on a volume change or every minute, and calls TryStartAsync when the saved drive
 * newly appears or the daily schedule is overdue; RunNowAsync calls it for manual requests.
 * TryStartAsync, serialised by a semaphore, evaluates the trigger and launches RunAsync on the
 * thread pool, keeping its task and cancellation source in shared fields. RunAsync feeds progress
 * and the outcome into the shared ServiceState that the command methods return, and shutdown
 * cancels and awaits the active run.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalreTia.Core;
using DalreTia.Engine;
using DalreTia.Shared;

namespace DalreTia.Service;

/// <summary>
/// Starts backups when asked and when the saved drive arrives or the schedule is due, and answers the
/// history commands.
/// </summary>
public sealed class BackupCoordinator : BackgroundService {
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ServiceState state; private readonly SetupCoordinator setup;
    private readonly IVolumeDiscovery volumes; private readonly IDestinationMarkerStore markers;
    private readonly IVolumeChangeMonitor monitor; private readonly IBackupTriggerEvaluator evaluator;
    private readonly BackupRunner runner; private readonly BackupChangeProbe probe;
    private readonly SqliteBackupStateStore store; private readonly INotificationService notifications;
    private readonly IClock clock; private readonly ILogger<BackupCoordinator> logger;
    /// <summary>
    /// Lets one TryStartAsync at a time check activeTask and start a run, so a manual request and
    /// an automatic trigger can't both start one.
    /// </summary>
    private readonly SemaphoreSlim starting = new(1, 1);
    /// <summary>
    /// Guards activeRun, which a cancel request on another thread reads while RunAsync clears it.
    /// </summary>
    private readonly object runGate = new();
    private CancellationTokenSource? activeRun;
    /// <summary>
    /// Starts completed so the first trigger may run; each run replaces it, and shutdown awaits it.
    /// </summary>
    private Task activeTask = Task.CompletedTask;
    public BackupCoordinator(ServiceState serviceState, SetupCoordinator setupCoordinator, IVolumeDiscovery volumeDiscovery,
        IDestinationMarkerStore markerStore, IVolumeChangeMonitor volumeChangeMonitor, IBackupTriggerEvaluator triggerEvaluator,
        BackupRunner backupRunner, BackupChangeProbe changeProbe, SqliteBackupStateStore stateStore,
        INotificationService notificationService, IClock systemClock, ILogger<BackupCoordinator> logger) {
        state = serviceState; setup = setupCoordinator; volumes = volumeDiscovery; markers = markerStore;
        monitor = volumeChangeMonitor; evaluator = triggerEvaluator; runner = backupRunner; probe = changeProbe;
        store = stateStore; notifications = notificationService; clock = systemClock; this.logger = logger;
    }
    /// <summary>
    /// The same folder always gets the same source id, so its index entries and backup folder carry
    /// over from run to run.
    /// </summary>
    public static Guid SourceId(string path) => new(SHA256.HashData(Encoding.UTF8.GetBytes(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToUpperInvariant())).AsSpan(0, 16));
    /// <summary>
    /// Any decision but Run becomes InvalidOperationException carrying the evaluator's explanation.
    /// </summary>
    public async Task<ServiceStatus> RunNowAsync(CancellationToken cancellationToken) {
        var evaluation = await TryStartAsync(BackupTriggerReason.Manual, false, cancellationToken);
        if (evaluation.Decision != TriggerDecision.Run) throw new InvalidOperationException(evaluation.Explanation);
        return state.Get();
    }
    public ServiceStatus CancelActiveBackup() {
        // Only signals the token; the run undoes its work and reports on its own. With no run
        // active, nothing happens.
        lock (runGate) activeRun?.Cancel();
        return state.Get();
    }
    public async Task<ServiceStatus> SetPausedAsync(bool paused, CancellationToken cancellationToken) {
        await setup.SetPausedAsync(paused, cancellationToken);
        return state.Get();
    }
    public async Task<IReadOnlyList<HistoryItem>> GetHistoryAsync(CancellationToken cancellationToken)
        => (await store.ReadHistoryAsync(cancellationToken)).Select(item => new HistoryItem(item.Manifest.BackupId,
            item.Manifest.StartedUtc, item.Manifest.CompletedUtc, item.Manifest.Status.ToString(), item.Manifest.BytesCopied,
            item.Manifest.WarningCount, item.Manifest.ErrorCount, item.ManifestPath,
            item.Manifest.Entries.Count(entry => entry.Change == FileChangeKind.Added),
            item.Manifest.Entries.Count(entry => entry.Change == FileChangeKind.Changed),
            item.Manifest.Entries.Count(entry => entry.Change == FileChangeKind.Deleted),
            item.Manifest.Entries.Where(entry => entry.Error != null).Select(Issue).ToList())).ToList();
    public async Task<HistoryDetails> GetHistoryDetailsAsync(Guid backupId, CancellationToken cancellationToken) {
        // When the id isn't found, FirstOrDefault on the tuple list gives a default tuple whose
        // Manifest is null, which the ?? turns into an exception.
        var manifest = (await store.ReadHistoryAsync(cancellationToken)).FirstOrDefault(item => item.Manifest.BackupId == backupId).Manifest
            ?? throw new InvalidDataException("That backup is not in the history.");
        var changes = manifest.Entries.Where(entry => entry.Change is FileChangeKind.Added or FileChangeKind.Changed or FileChangeKind.Deleted)
            .Select(entry => new HistoryChange(entry.Change.ToString(), entry.LogicalPath)).ToList();
        // The list is cut short so that the whole response stays under the pipe's message limit.
        var shown = new List<HistoryChange>();
        // 1024 characters are set aside for the rest of the response, and each change costs its
        // JSON length plus one. At the first change that would pass the limit the list stops,
        // while the full count is still returned.
        var characters = 1024;
        foreach (var change in changes) {
            characters += JsonSerializer.Serialize(change, JsonOptions).Length + 1;
            if (characters > IpcConstants.MaximumMessageCharacters) break;
            shown.Add(change);
        }
        return new HistoryDetails(changes.Count, shown);
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        var history = await store.ReadHistoryAsync(stoppingToken);
        // The newest run, first in the history, seeds the status at startup.
        // LastCompleteSuccessUtc comes from the newest fully completed run and stays null when
        // there is none, because the default tuple's Manifest is null.
        if (history.Count > 0) state.Update(status => status with {
            LastRunUtc = history[0].Manifest.CompletedUtc, LastBackupStartedUtc = history[0].Manifest.StartedUtc,
            LastBackupFinishedUtc = history[0].Manifest.CompletedUtc, LastBackupOutcome = history[0].Manifest.Status.ToString(),
            LastWarningCount = history[0].Manifest.WarningCount, LastErrorCount = history[0].Manifest.ErrorCount,
            LastCompleteSuccessUtc = history.FirstOrDefault(item => item.Manifest.Status == BackupJobStatus.Completed).Manifest?.CompletedUtc
        });
        // Each volume event adds one to the count, so events arriving during a check make the
        // following waits return at once and the loop runs again.
        var volumesChanged = new SemaphoreSlim(0);
        EventHandler onVolumesChanged = (_, _) => volumesChanged.Release();
        monitor.VolumesChanged += onVolumesChanged;
        monitor.Start();
        var wasConnected = false;
        try {
            while (!stoppingToken.IsCancellationRequested) {
                try {
                    // The saved drive arriving, at start or later, is one trigger; the daily schedule is the other.
                    var connected = (await FindDestinationAsync(stoppingToken)).Volume != null;
                    state.Update(status => status with { IsDriveConnected = connected });
                    // The else branch reaches Setup! only after ScheduleOverdue returned true,
                    // which needs a saved setup. An exception here skips the wasConnected update,
                    // so a failed arrival start is tried again on the next pass.
                    if (connected && !wasConnected) await TryStartAsync(BackupTriggerReason.DriveArrived, false, stoppingToken);
                    // On battery, a schedule that requires mains power stays overdue until the power returns.
                    else if (ScheduleOverdue() && !(setup.Saved.Setup!.ScheduleRequiresMainsPower && OnBatteryPower()))
                        await TryStartAsync(BackupTriggerReason.Schedule, true, stoppingToken);
                    wasConnected = connected;
                } catch (Exception exception) when (exception is not OperationCanceledException) {
                    logger.LogWarning(exception, "Checking for an automatic backup failed");
                }
                await volumesChanged.WaitAsync(TimeSpan.FromMinutes(1), stoppingToken);
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
        } finally {
            // The run is cancelled and awaited here, so the service stops only after the run has
            // finished its rollback and records.
            monitor.VolumesChanged -= onVolumesChanged;
            monitor.Stop();
            CancelActiveBackup();
            await activeTask;
        }
    }
    /// <summary>
    /// Decides through the trigger evaluator and, on Run, starts the backup in the background.
    /// Automatic backups don't start while paused; a manual one still does.
    /// </summary>
    private async Task<TriggerEvaluation> TryStartAsync(BackupTriggerReason reason, bool scheduledBackupOverdue,
        CancellationToken cancellationToken) {
        await starting.WaitAsync(cancellationToken);
        try {
            var saved = setup.Saved;
            // These checks come before the evaluator, so an unsaved setup, a running backup or a
            // pause blocks even a request the evaluator would allow; only the pause lets a manual
            // request through.
            if (saved.Setup == null || saved.DestinationId == null) return new(TriggerDecision.DoNotRun, "Set up your backup first.");
            if (!activeTask.IsCompleted) return new(TriggerDecision.DoNotRun, "A backup is already running.");
            if (saved.Paused && reason != BackupTriggerReason.Manual) return new(TriggerDecision.DoNotRun, "Automatic backups are paused.");
            var profile = CreateProfile(saved.ProfileId, saved.Setup);
            var (volume, marker, duplicate) = await FindDestinationAsync(cancellationToken);
            var status = state.Update(current => current with { IsDriveConnected = volume != null });
            var lastSuccess = status.LastCompleteSuccessUtc;
            // Within the minimum interval, a drive arrival runs only when files changed and the user asked for that.
            var filesChanged = reason == BackupTriggerReason.DriveArrived && marker != null && saved.Setup.RunWhenFilesChangedOnReconnect
                && clock.UtcNow - lastSuccess < profile.EffectiveMinimumAutomaticInterval
                && await probe.HasChangesAsync(profile, marker.DestinationId, cancellationToken);
            // filesChanged is false while there is no successful run yet: the null lastSuccess
            // makes the lifted subtraction null and the comparison false, so the probe isn't
            // called. With a 24-hour interval and a success 3 hours ago, 3 < 24 and the probe
            // runs.
            var evaluation = evaluator.Evaluate(new TriggerContext(profile, volume != null, lastSuccess, clock.UtcNow, reason,
                scheduledBackupOverdue, filesChanged, duplicate));
            logger.LogInformation("{Reason} backup: {Decision}. {Explanation}", reason, evaluation.Decision, evaluation.Explanation);
            if (evaluation.Decision != TriggerDecision.Run) return evaluation;
            // A run that stopped for review is confirmed when the user starts it again.
            var request = new BackupRunRequest(profile, volume!, marker!, saved.MachineId, saved.MachineName ?? Environment.MachineName,
                reason == BackupTriggerReason.Manual && status.LastBackupOutcome == nameof(BackupJobStatus.NeedsReview));
            // RunAsync owns this source and disposes it when the run ends.
            var cancellation = new CancellationTokenSource();
            // The status turns busy before the run starts, so a manual caller's returned status
            // already shows the backup.
            state.Update(current => current with {
                State = "BackingUp", Headline = "Backing up", Message = "The backup has started.", IsBusy = true,
                SafeToDisconnect = false, ProgressPercent = 0, LastBackupStartedUtc = clock.UtcNow
            });
            // Published before the task starts, so a cancel request can reach the run from its
            // first step.
            lock (runGate) activeRun = cancellation;
            // Task.Run returns at once, so the semaphore is released while the backup runs; the
            // next trigger then finds activeTask unfinished.
            activeTask = Task.Run(() => RunAsync(request, cancellation));
            return evaluation;
        } finally { starting.Release(); }
    }
    private async Task RunAsync(BackupRunRequest request, CancellationTokenSource cancellation) {
        BackupRunResult? result = null;
        var message = "";
        // Stays Failed unless the runner returns or the run was cancelled, so any other exception
        // ends as a failure with its message.
        var outcome = BackupJobStatus.Failed;
        try {
            // Progress<T> calls back asynchronously, so a report can arrive after the final update
            // below; checking IsBusy stops it overwriting the finished status.
            result = await runner.RunAsync(request, cancellation.Token, new Progress<BackupProgress>(progress =>
                state.Update(status => status.IsBusy ? status with { ProgressPercent = progress.Percent, Message = progress.Message } : status)));
            (outcome, message) = (result.Status, result.Message);
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            // Cancelled while the snapshots were being made, before the backup wrote anything.
            (outcome, message) = (BackupJobStatus.Cancelled, "The backup was cancelled before anything was copied.");
        } catch (Exception exception) {
            logger.LogError(exception, "The backup failed");
            message = exception.Message;
        }
        // Cleared under the lock before the source is disposed, so a concurrent cancel never calls
        // Cancel on a disposed source.
        lock (runGate) activeRun = null;
        cancellation.Dispose();
        var headline = outcome switch {
            BackupJobStatus.Completed => "Backup complete",
            BackupJobStatus.CompletedWithWarnings => "Backup finished with warnings",
            BackupJobStatus.NeedsReview => "Backup needs your review",
            BackupJobStatus.Cancelled => "Backup cancelled",
            _ => "Backup failed"
        };
        var now = clock.UtcNow;
        // Without a result, after an early cancellation or an exception, the drive is reported
        // safe to disconnect.
        var safe = result?.SafeToDisconnect ?? true;
        // A failure without a result counts as one error. Only a fully completed run moves
        // LastCompleteSuccessUtc, from which the trigger evaluator measures the minimum interval.
        var status = state.Update(current => current with {
            State = outcome.ToString(), Headline = headline, Message = message, IsBusy = false, SafeToDisconnect = safe,
            ProgressPercent = outcome == BackupJobStatus.Completed ? 100 : current.ProgressPercent, LastRunUtc = now,
            LastBackupFinishedUtc = now, LastBackupOutcome = outcome.ToString(), LastBackupSafeToDisconnect = safe,
            LastWarningCount = result?.WarningCount ?? 0, LastErrorCount = result?.ErrorCount ?? (outcome == BackupJobStatus.Failed ? 1 : 0),
            LastCompleteSuccessUtc = outcome == BackupJobStatus.Completed ? now : current.LastCompleteSuccessUtc
        });
        if (status.WindowsNotificationsEnabled) {
            // A notification failure is logged and doesn't change the recorded status.
            try { await notifications.NotifyAsync(headline, message); }
            catch (Exception exception) { logger.LogWarning(exception, "A notification could not be shown"); }
        }
    }
    /// <summary>
    /// The discovered volume whose marker holds the saved destination id; two of them are a duplicate identity.
    /// </summary>
    private async Task<(VolumeIdentity? Volume, DestinationMarker? Marker, bool Duplicate)> FindDestinationAsync(
        CancellationToken cancellationToken) {
        // With no saved destination id, comparing a marker's Guid against null is always false, so
        // no volume matches.
        var destinationId = setup.Saved.DestinationId;
        var found = new List<(VolumeIdentity Volume, DestinationMarker Marker)>();
        foreach (var volume in await volumes.DiscoverAsync(cancellationToken)) {
            try {
                // A volume whose marker is missing, damaged or unreadable is skipped, so one bad
                // drive doesn't hide the others.
                if (await markers.ReadAsync(volume, cancellationToken) is { } marker && marker.DestinationId == destinationId)
                    found.Add((volume, marker));
            } catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        // The first match in discovery order is used; a second one only sets the duplicate flag.
        return found.Count == 0 ? (null, null, false) : (found[0].Volume, found[0].Marker, found.Count > 1);
    }
    /// <summary>
    /// True once today's scheduled local time has passed and no backup has started since then.
    /// </summary>
    private bool ScheduleOverdue() {
        var configuration = setup.Saved.Setup;
        // A missing or unparsable schedule time means the schedule is never overdue.
        if (configuration is not { ScheduleEnabled: true } || !TimeOnly.TryParse(configuration.ScheduleTimeLocal, out var time)) return false;
        var now = clock.UtcNow.ToLocalTime();
        // For example, with 18:00 scheduled, at 19:30 a last start of 17:00 makes the schedule
        // overdue, while one at 18:05 does not. Before 18:00 it is never overdue, even if
        // yesterday's run was missed, and no recorded start at all counts as overdue.
        var scheduled = new DateTimeOffset(now.Date + time.ToTimeSpan(), now.Offset);
        return now >= scheduled && !(state.Get().LastBackupStartedUtc >= scheduled);
    }
    /// <summary>
    /// True while the computer runs on battery power; with no battery, or no such information, it is on mains power.
    /// </summary>
    private static bool OnBatteryPower() {
        // AcLineStatus 0 means the charger is offline; a failed call or an unknown status counts
        // as mains power.
        if (OperatingSystem.IsWindows()) return GetSystemPowerStatus(out var power) && power.AcLineStatus == 0;
        const string powerSupplies = "/sys/class/power_supply";
        var supplies = Directory.Exists(powerSupplies) ? Directory.GetFileSystemEntries(powerSupplies) : [];
        static string Read(string supply, string name) {
            try { return File.ReadAllText(Path.Combine(supply, name)).Trim(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return ""; }
        }
        // The sysfs check needs a discharging battery and no online mains supply; files that can't
        // be read come back empty and match neither.
        return supplies.Any(supply => Read(supply, "type") == "Battery" && Read(supply, "status") == "Discharging")
            && !supplies.Any(supply => Read(supply, "type") == "Mains" && Read(supply, "online") == "1");
    }
    /// <summary>
    /// Field order and sizes must follow the Win32 SYSTEM_POWER_STATUS layout, since the struct is
    /// filled by marshalling.
    /// </summary>
    private struct SystemPowerStatus {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
    /// <summary>
    /// Maps the saved setup onto a profile. Each folder gets its stable SourceId, a name from its
    /// last segment with any trailing separator trimmed first (so D:\Photos\ gives Photos), and the
    /// setup's owner or else the current user. An unknown verification name makes Enum.Parse throw
    /// ArgumentException.
    /// </summary>
    private static BackupProfile CreateProfile(Guid profileId, SetupConfiguration configuration) => new(profileId, "Backup",
        configuration.SourcePaths.Select(path => new BackupSource(SourceId(path), Path.GetFileName(Path.TrimEndingDirectorySeparator(path)),
            path, configuration.OwnerName ?? Environment.UserName)).ToList(),
        TriggerOnDriveConnection: configuration.TriggerOnDriveConnection,
        MinimumAutomaticInterval: TimeSpan.FromHours(configuration.MinimumAutomaticIntervalHours),
        RunWhenFilesChangedWithinMinimumInterval: configuration.RunWhenFilesChangedOnReconnect,
        VerificationMode: Enum.Parse<VerificationMode>(configuration.Verification, true),
        Retention: new RetentionPolicy(configuration.DailyRetentionDays, configuration.WeeklyRetentionWeeks,
            configuration.MonthlyRetentionMonths, configuration.HistoryCapacityPercent,
            MaximumVersionsPerFile: configuration.MaximumVersionsPerFile),
        MaximumCopyRetries: configuration.MaximumCopyRetries);
    /// <summary>
    /// Only called for entries with an Error, as GetHistoryAsync filters; Skipped entries become
    /// warnings and all others errors.
    /// </summary>
    private static HistoryIssue Issue(ManifestEntry entry) => new(entry.Change == FileChangeKind.Skipped ? "Warning" : "Error",
        entry.Change switch {
            FileChangeKind.Skipped => "A file or folder was skipped.",
            FileChangeKind.Conflict => "A backup copy was changed outside the application.",
            _ => "A file could not be backed up."
        }, entry.LogicalPath, entry.Error!, entry.FailureOperation, entry.SourcePath, entry.DestinationPath);
}
