/*
 * Runs the real service host through ServiceTestBed and checks backups from the client side over
 * the pipe. It covers a full run and its history details, cancelling a run, and drive-arrival runs
 * while automatic backup is paused and after it resumes. Every check polls status or history
 * because the runs happen in the background.
 */
using DalreTia.Shared;

namespace DalreTia.Tests;

/// <summary>
/// Tests in this collection run one at a time because they share the service's fixed pipe name.
/// </summary>
[Collection(ServiceHostCollection.Name)]
public sealed class ServiceBackupTests
{
    [Fact]
    public async Task StartBackupCopiesTheFolderAndHistoryShowsTheRun()
    {
        await using var bed = new ServiceTestBed();
        File.WriteAllText(Path.Combine(bed.SourceRoot, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(bed.SourceRoot, "sub"));
        File.WriteAllText(Path.Combine(bed.SourceRoot, "sub", "b.txt"), "b");
        await bed.StartAsync();
        await bed.SetUpAsync(triggerOnDriveConnection: false);

        // StartBackup answers at once with a busy status. The run continues after the reply, so
        // the test then polls until the service is idle.
        Assert.True((await bed.SendAsync(ServiceCommand.StartBackup)).Status!.IsBusy);
        var status = await bed.WaitForStatusAsync(current => !current.IsBusy);

        Assert.Equal(("Completed", 100, true), (status.LastBackupOutcome, status.ProgressPercent, status.SafeToDisconnect));
        Assert.Equal("b", File.ReadAllText(Directory.GetFiles(status.BackupBrowsePath, "b.txt", SearchOption.AllDirectories).Single()));
        var run = Assert.Single((await bed.SendAsync(ServiceCommand.GetHistory)).History!);
        // Both a.txt and sub/b.txt count as added in the single history entry.
        Assert.Equal(("Completed", 2), (run.Status, run.Added));
        var details = (await bed.SendAsync(ServiceCommand.GetHistoryDetails, backupId: run.BackupId)).HistoryDetails!;
        // The paths are sorted before the comparison, so the order in which changes are recorded
        // does not matter.
        Assert.Equal(["a.txt", Path.Combine("sub", "b.txt")], details.Changes.Select(change => change.Path).Order());
        // A random id that is not in the history gets a failed response with a plain message. It
        // does not throw.
        var unknown = await bed.SendAsync(ServiceCommand.GetHistoryDetails, backupId: Guid.NewGuid());
        Assert.Equal((false, "That backup is not in the history."), (unknown.Success, unknown.Error));
    }

    [Fact]
    public async Task CancelBackupLeavesNoPartialCurrentCopy()
    {
        await using var bed = new ServiceTestBed();
        // A 512 MiB file is large enough that the cancel sent right after the start arrives while
        // this file is still being copied.
        await using (var large = File.Create(Path.Combine(bed.SourceRoot, "large.bin"))) large.SetLength(512L * 1024 * 1024);
        await bed.StartAsync();
        await bed.SetUpAsync(triggerOnDriveConnection: false);

        await bed.SendAsync(ServiceCommand.StartBackup);
        await bed.SendAsync(ServiceCommand.CancelBackup);
        var status = await bed.WaitForStatusAsync(current => !current.IsBusy);

        Assert.Equal(("Cancelled", true), (status.LastBackupOutcome, status.SafeToDisconnect));
        // Cancelling leaves no file named large.bin anywhere on the drive, not even a partial one.
        Assert.Empty(Directory.GetFiles(bed.DriveRoot, "large.bin", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ADriveArrivalStartsABackupOnlyWhenNotPaused()
    {
        await using var bed = new ServiceTestBed();
        File.WriteAllText(Path.Combine(bed.SourceRoot, "a.txt"), "a");
        await bed.StartAsync();
        // The default setup starts a backup when the drive connects.
        await bed.SetUpAsync();
        Assert.True((await bed.SendAsync(ServiceCommand.PauseAutomaticBackup)).Status!.AutomaticBackupPaused);

        await ReconnectDriveAsync(bed);
        // The test waits three seconds to give a paused arrival time to start a run. The empty
        // history shows that it did not.
        await Task.Delay(3000);
        Assert.Empty((await bed.SendAsync(ServiceCommand.GetHistory)).History!);

        Assert.False((await bed.SendAsync(ServiceCommand.ResumeAutomaticBackup)).Status!.AutomaticBackupPaused);
        await ReconnectDriveAsync(bed);
        // This waits for an outcome and an idle status, because the run started by the arrival is
        // not visible right away.
        var status = await bed.WaitForStatusAsync(current => current.LastBackupOutcome != null && !current.IsBusy);
        Assert.Equal("Completed", status.LastBackupOutcome);
    }

    /// <summary>
    /// Takes the simulated drive's folder away for longer than the volume poll, then puts it back.
    /// </summary>
    private static async Task ReconnectDriveAsync(ServiceTestBed bed)
    {
        Directory.Move(bed.DriveRoot, bed.DriveRoot + ".away");
        // The folder is put back only after the service reports the drive missing, so its return
        // is seen as a new arrival.
        await bed.WaitForStatusAsync(status => !status.IsDriveConnected);
        Directory.Move(bed.DriveRoot + ".away", bed.DriveRoot);
    }
}
