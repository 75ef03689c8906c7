/*
 * Checks SqliteBackupStateStore through EngineTestBed. One test shows that the current file index
 * is kept per profile and destination pair, that a replace affects only its own pair, and that
 * keys match without regard to case. The other test records two runs and reads the history back
 * with the newer run first and its entries intact.
 */
using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Tests;

public sealed class SqliteBackupStateStoreTests
{
    [Fact]
    public async Task AReplacedIndexReadsBackForItsPairOnly()
    {
        using var bed = new EngineTestBed();
        var (profile, destination, other) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var time = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        // The index for the other destination is written first. The assertion at the end shows
        // that replacing the main pair leaves it unchanged.
        await bed.Store.ReplaceCurrentIndexAsync(profile, other, new Dictionary<string, FileFingerprint> { ["x/kept.txt"] = new(1, time) });
        await bed.Store.ReplaceCurrentIndexAsync(profile, destination, new Dictionary<string, FileFingerprint> { ["x/old.txt"] = new(2, time) });

        // This replaces the index for the same profile and destination pair, and the new
        // fingerprint carries a hash.
        await bed.Store.ReplaceCurrentIndexAsync(profile, destination, new Dictionary<string, FileFingerprint> { ["x/New.txt"] = new(3, time, "abc") });

        var index = await bed.Store.ReadCurrentIndexAsync(profile, destination);
        Assert.Equal(new FileFingerprint(3, time, "abc"), Assert.Single(index, pair => pair.Key == "x/New.txt").Value);
        // Index keys match without regard to case.
        Assert.True(index.ContainsKey("X/NEW.TXT"));
        Assert.Equal(new FileFingerprint(1, time), Assert.Single(await bed.Store.ReadCurrentIndexAsync(profile, other)).Value);
    }

    [Fact]
    public async Task RecordedRunsReadBackNewestFirst()
    {
        using var bed = new EngineTestBed();
        // Each manifest differs only by its start day and carries one added entry.
        BackupManifest Manifest(int day) => new()
        {
            BackupId = Guid.NewGuid(), MachineId = bed.MachineId, MachineName = "PC", DestinationId = bed.Marker.DestinationId,
            StartedUtc = new DateTimeOffset(2026, 12, day, 0, 0, 0, TimeSpan.Zero), Status = BackupJobStatus.Completed,
            VerificationMode = VerificationMode.Standard, Entries = [new ManifestEntry(Guid.NewGuid(), "a.txt", FileChangeKind.Added, 1, DateTimeOffset.MinValue, null)]
        };
        var (older, newer) = (Manifest(1), Manifest(2));
        await bed.Store.RecordJobAsync(newer, "newer.json");
        await bed.Store.RecordJobAsync(older, "older.json");

        var history = await bed.Store.ReadHistoryAsync();

        Assert.Equal(["newer.json", "older.json"], history.Select(item => item.ManifestPath));
        // The change kind of each entry survives the round trip through the store.
        Assert.Equal(FileChangeKind.Added, history[1].Manifest.Entries[0].Change);
    }
}
