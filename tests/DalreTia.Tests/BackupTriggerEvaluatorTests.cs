/*
 * Checks that BackupTriggerEvaluator turns a trigger context into the expected decision. The cases
 * cover a disabled profile, a missing drive, a duplicate request, manual, scheduled and
 * drive-arrival triggers, and a profile that does not start on drive connection. Each row builds a
 * profile and a context at one fixed instant, and only the Decision is compared.
 */
using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Tests;

public sealed class BackupTriggerEvaluatorTests
{
    /// <summary>
    /// lastSuccessHoursAgo -1 means no successful backup yet; the profile's minimum interval is 12 hours.
    /// </summary>
    [Theory]
    [InlineData(false, true, BackupTriggerReason.Manual, -1, false, false, false, TriggerDecision.DoNotRun)]
    [InlineData(true, false, BackupTriggerReason.Manual, -1, false, false, false, TriggerDecision.Wait)]
    [InlineData(true, true, BackupTriggerReason.Manual, -1, false, false, true, TriggerDecision.Prompt)]
    [InlineData(true, true, BackupTriggerReason.Manual, 1, false, false, false, TriggerDecision.Run)]
    [InlineData(true, true, BackupTriggerReason.Schedule, -1, false, false, false, TriggerDecision.DoNotRun)]
    [InlineData(true, true, BackupTriggerReason.Schedule, 13, true, false, false, TriggerDecision.Run)]
    [InlineData(true, true, BackupTriggerReason.DriveArrived, -1, false, false, false, TriggerDecision.Run)]
    [InlineData(true, true, BackupTriggerReason.DriveArrived, 1, false, false, false, TriggerDecision.DoNotRun)]
    [InlineData(true, true, BackupTriggerReason.DriveArrived, 1, false, true, false, TriggerDecision.Run)]
    [InlineData(true, true, BackupTriggerReason.DriveArrived, -1, false, false, false, TriggerDecision.DoNotRun, false)]
    public void TheDecisionFollowsThePolicy(bool enabled, bool connected, BackupTriggerReason reason, int lastSuccessHoursAgo,
        bool overdue, bool filesChanged, bool duplicate, TriggerDecision expected, bool triggerOnDriveConnection = true)
    {
        // A fixed clock makes each computed last-success time exact.
        var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        // Files changed within the interval may start a run, so the drive-arrival row one hour
        // after a success gives DoNotRun when filesChanged is false and Run when it is true.
        var profile = new BackupProfile(Guid.NewGuid(), "Test", [], enabled, triggerOnDriveConnection, RunWhenFilesChangedWithinMinimumInterval: true);
        // A negative hour count becomes a null last success. For example, 13 becomes now minus 13
        // hours, which is past the 12-hour minimum.
        var context = new TriggerContext(profile, connected, lastSuccessHoursAgo < 0 ? null : now.AddHours(-lastSuccessHoursAgo), now, reason, overdue, filesChanged, duplicate);

        Assert.Equal(expected, new BackupTriggerEvaluator().Evaluate(context).Decision);
    }
}
