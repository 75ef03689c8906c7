/*
 * Drives RestoreSnapshotCatalog and RestoreService against real backups made by EngineTestBed. The
 * first test backs up a file twice, finds the first version by a case-insensitive name search and
 * restores it with its content and timestamp. The second test checks how each collision choice
 * treats a file already at the target.
 */
using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Tests;

public sealed class RestoreTests
{
    [Fact]
    public async Task AChangedFilesOlderCopyIsFoundOnItsDateAndRestored()
    {
        using var bed = new EngineTestBed();
        // The same relative path is written twice so that the second run replaces the copy the
        // first run made.
        bed.Write(Path.Combine("sub", "report.txt"), "first");
        var first = await bed.RunAsync();
        bed.Write(Path.Combine("sub", "report.txt"), "second", minutesAgo: 1);
        await bed.RunAsync();
        var catalog = new RestoreSnapshotCatalog();

        // The search runs within the first backup, and "REPORT" still matches report.txt. Exactly
        // one file must come back.
        var file = Assert.Single(await catalog.FindFilesByNameAsync(bed.MachineRoot, first.BackupId, "REPORT"));
        var result = await new RestoreService().RestoreAsync(new RestoreRequest(bed.MachineRoot, file.RelativePath, Path.Combine(bed.Root, "out"), RestoreCollisionChoice.Skip, "report.txt"));

        // After the second run, the first run's copy is found under "Previous Versions" and not at
        // its original path.
        Assert.StartsWith("Previous Versions", file.RelativePath);
        Assert.Equal(("first", 5L), (File.ReadAllText(result.OutputPath), file.Length));
        // The restored file keeps the last write time of the copy on the backup drive.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(bed.MachineRoot, file.RelativePath)), File.GetLastWriteTimeUtc(result.OutputPath));
        // Index 0 is the newest restore point, which is the second run, and its only file holds
        // "second".
        var newest = (await catalog.GetRestorePointsAsync(bed.MachineRoot))[0].BackupId;
        Assert.Equal("second", File.ReadAllText(Path.Combine(bed.MachineRoot, Assert.Single(await catalog.GetFilesAsync(bed.MachineRoot, newest)).RelativePath)));
        // An unknown backup id throws InvalidDataException. It does not return an empty list.
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.GetFilesAsync(bed.MachineRoot, Guid.NewGuid()));
    }

    /// <summary>
    /// existingNewerByHours -1 makes the file at the target an hour older than the backed-up file,
    /// and 1 makes it an hour newer.
    /// </summary>
    [Theory]
    [InlineData(RestoreCollisionChoice.Skip, -1, false, "existing.txt", "existing")]
    [InlineData(RestoreCollisionChoice.RenameRestoredCopy, -1, true, "existing (restored 2).txt", "backed up")]
    [InlineData(RestoreCollisionChoice.KeepNewer, 1, false, "existing.txt", "existing")]
    [InlineData(RestoreCollisionChoice.KeepNewer, -1, true, "existing.txt", "backed up")]
    [InlineData(RestoreCollisionChoice.Overwrite, 1, true, "existing.txt", "backed up")]
    public async Task AnExistingFileIsHandledByTheCollisionChoice(RestoreCollisionChoice choice, int existingNewerByHours, bool restored, string outputName, string content)
    {
        using var bed = new EngineTestBed();
        var backedUp = Path.Combine(bed.Root, "backup", "existing.txt");
        var target = Path.Combine(bed.Root, "target");
        Directory.CreateDirectory(Path.GetDirectoryName(backedUp)!);
        Directory.CreateDirectory(target);
        File.WriteAllText(backedUp, "backed up");
        File.WriteAllText(Path.Combine(target, "existing.txt"), "existing");
        // This name is taken, so RenameRestoredCopy has to move on to "existing (restored 2).txt".
        File.WriteAllText(Path.Combine(target, "existing (restored).txt"), "earlier restore");
        // KeepNewer compares these times. An existing file that is newer is left alone, and one
        // that is older is replaced.
        File.SetLastWriteTimeUtc(Path.Combine(target, "existing.txt"), File.GetLastWriteTimeUtc(backedUp).AddHours(existingNewerByHours));

        var result = await new RestoreService().RestoreAsync(new RestoreRequest(Path.Combine(bed.Root, "backup"), "existing.txt", target, choice));

        Assert.Equal((restored, Path.Combine(target, outputName)), (result.Restored, result.OutputPath));
        Assert.Equal(content, File.ReadAllText(result.OutputPath));
    }
}
