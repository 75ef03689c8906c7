/*
 * Runs real backups through EngineTestBed and checks the files on the drive, the state store and
 * the run results. The cases are a second run that keeps older copies, a copy edited on the drive,
 * a large deletion held until confirmed, and a cancelled run that is rolled back.
 */
using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Tests;

public sealed class BackupRunnerTests
{
    [Fact]
    public async Task ASecondRunKeepsTheEditedAndDeletedFilesOlderCopies()
    {
        using var bed = new EngineTestBed();
        bed.Write("report.txt", "first");
        bed.Write(Path.Combine("sub", "old.txt"), "gone soon");
        var first = await bed.RunAsync();
        // Two files are added: report.txt and sub/old.txt.
        Assert.Equal((BackupJobStatus.Completed, 2), (first.Status, first.Added));
        Assert.Equal("first", File.ReadAllText(bed.CurrentCopy("report.txt")));
        // The first run also places the quick start guide in PC Backups, beside the machine
        // folders.
        Assert.True(File.Exists(Path.Combine(bed.DriveRoot, "PC Backups", "RENRIDOR Backup - Quick Start Guide.pdf")));
        Assert.StartsWith(Path.Combine(bed.MachineRoot, ".BackupApp", "manifests"), first.ManifestPath);

        bed.Write("report.txt", "second version", minutesAgo: 1);
        File.Delete(Path.Combine(bed.SourceRoot, "sub", "old.txt"));
        var second = await bed.RunAsync();

        // The edit counts as a change and the removal as a deletion, with nothing added.
        Assert.Equal((BackupJobStatus.Completed, 0, 1, 1), (second.Status, second.Added, second.Changed, second.Deleted));
        Assert.Equal("second version", File.ReadAllText(bed.CurrentCopy("report.txt")));
        Assert.False(File.Exists(bed.CurrentCopy(Path.Combine("sub", "old.txt"))));
        // Both report.txt's first content and the deleted file's content land under Previous
        // Versions.
        var versions = Directory.GetFiles(Path.Combine(bed.MachineRoot, "Previous Versions"), "*", SearchOption.AllDirectories);
        Assert.Equal(["first", "gone soon"], versions.Select(File.ReadAllText).Order());
        var index = await bed.Store.ReadCurrentIndexAsync(bed.Profile.Id, bed.Marker.DestinationId);
        // Only report.txt remains indexed after the deletion, and 14 is the length of the text
        // "second version".
        Assert.Equal(14, Assert.Single(index).Value.Length);
        // History lists the newest run first.
        Assert.Equal([second.BackupId, first.BackupId], (await bed.Store.ReadHistoryAsync()).Select(item => item.Manifest.BackupId));
    }

    [Fact]
    public async Task ACopyEditedOnTheDriveStopsTheRun()
    {
        using var bed = new EngineTestBed();
        bed.Write("report.txt", "first");
        await bed.RunAsync();
        // Editing the backed-up copy itself makes it differ from what the last run recorded.
        File.AppendAllText(bed.CurrentCopy("report.txt"), " edited on the drive");
        bed.Write("report.txt", "second", minutesAgo: 1);

        var result = await bed.RunAsync();

        // The run fails with the entry marked Conflict and leaves the drive's edited copy in
        // place.
        Assert.Equal(BackupJobStatus.Failed, result.Status);
        var manifest = (await bed.Store.ReadHistoryAsync())[0].Manifest;
        Assert.Equal(FileChangeKind.Conflict, Assert.Single(manifest.Entries).Change);
        Assert.EndsWith("edited on the drive", File.ReadAllText(bed.CurrentCopy("report.txt")));
    }

    [Fact]
    public async Task UnusualChangesStopTheRunUntilConfirmed()
    {
        using var bed = new EngineTestBed();
        for (var number = 0; number < 20; number++) bed.Write($"file{number}.txt", "content");
        await bed.RunAsync();
        // Deletes 11 of the 20 files. Each deletion yields one warning, as the next assertions
        // expect.
        for (var number = 0; number < 11; number++) File.Delete(Path.Combine(bed.SourceRoot, $"file{number}.txt"));

        var unconfirmed = await bed.RunAsync();
        Assert.Equal((BackupJobStatus.NeedsReview, 11), (unconfirmed.Status, unconfirmed.WarningCount));
        // Until it is confirmed, the held run deletes nothing on the drive.
        Assert.True(File.Exists(bed.CurrentCopy("file0.txt")));

        // Confirming the same changes applies all 11 deletions.
        var confirmed = await bed.RunAsync(confirmUnusualChanges: true);
        Assert.Equal((BackupJobStatus.Completed, 11), (confirmed.Status, confirmed.Deleted));
        Assert.False(File.Exists(bed.CurrentCopy("file0.txt")));
    }

    [Fact]
    public async Task CancellingRollsBackTheFilesAlreadyBackedUp()
    {
        using var bed = new EngineTestBed();
        bed.Write("a.txt", "a1");
        bed.Write("b.txt", "b1");
        await bed.RunAsync();
        bed.Write("a.txt", "a2", minutesAgo: 1);
        bed.Write("b.txt", "b2", minutesAgo: 1);
        bed.Write("c.txt", "c1", minutesAgo: 1);
        using var cancellation = new CancellationTokenSource();
        var copying = 0;

        var result = await bed.RunAsync(cancellationToken: cancellation.Token, progress: new InlineProgress(report =>
        {
            // Cancels on the third Copying report, partway through the run.
            if (report.Stage == "Copying" && ++copying == 3) cancellation.Cancel();
        }));

        // The rollback restores a1 and b1, removes the new c.txt and leaves no previous versions
        // or journals behind, and the drive is still reported safe to disconnect.
        Assert.Equal((BackupJobStatus.Cancelled, true), (result.Status, result.SafeToDisconnect));
        Assert.Equal(["a1", "b1"], new[] { "a.txt", "b.txt" }.Select(name => File.ReadAllText(bed.CurrentCopy(name))));
        Assert.False(File.Exists(bed.CurrentCopy("c.txt")));
        Assert.Empty(Directory.GetFiles(Path.Combine(bed.MachineRoot, "Previous Versions"), "*", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFiles(Path.Combine(bed.MachineRoot, ".BackupApp", "journals")));
    }
}
