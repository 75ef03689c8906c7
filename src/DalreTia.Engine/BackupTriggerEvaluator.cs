/*
 * Turns a trigger context into a run decision by checking rules in a fixed order and returning at
 * the first that applies. A disabled profile, a missing drive or a duplicate identity therefore
 * outranks even a manual request.
 */
using DalreTia.Core;

namespace DalreTia.Engine;

public sealed class BackupTriggerEvaluator : IBackupTriggerEvaluator
{
    /// <summary>
    /// A manual request runs whenever the drive is there and its identity is clear; automatic
    /// ones also respect the profile's trigger settings and minimum interval.
    /// </summary>
    public TriggerEvaluation Evaluate(TriggerContext context)
    {
        var profile = context.Profile;
        if (!profile.Enabled) return new(TriggerDecision.DoNotRun, "Backups are turned off for this profile.");
        if (!context.DestinationConnected) return new(TriggerDecision.Wait, "The backup drive is not connected.");
        if (context.DuplicateDestinationIdentity) return new(TriggerDecision.Prompt, "Two connected drives claim to be the backup drive. Disconnect one of them.");
        if (context.Reason == BackupTriggerReason.Manual) return new(TriggerDecision.Run, "A backup was requested.");
        if (context.Reason == BackupTriggerReason.DriveArrived && !profile.TriggerOnDriveConnection)
            return new(TriggerDecision.DoNotRun, "Backups do not start when the drive connects.");
        if (context.Reason == BackupTriggerReason.Schedule && !context.ScheduledBackupOverdue)
            return new(TriggerDecision.DoNotRun, "The scheduled backup is not due yet.");
        // With no recorded success, any automatic trigger that got this far runs.
        if (context.LastFullySuccessfulBackupUtc is not { } last)
            return new(TriggerDecision.Run, "There is no successful backup yet.");
        // For example, with a 24-hour minimum interval and the last success 30 hours ago, an
        // automatic trigger runs.
        if (context.Now - last >= profile.EffectiveMinimumAutomaticInterval)
            return new(TriggerDecision.Run, "The last successful backup is older than the minimum interval.");
        // Within the interval, a run starts only when files changed and the profile opts in to
        // that.
        return context.FilesChanged && profile.RunWhenFilesChangedWithinMinimumInterval
            ? new(TriggerDecision.Run, "Files changed since the last backup.")
            : new(TriggerDecision.DoNotRun, "The last successful backup is recent enough.");
    }
}
