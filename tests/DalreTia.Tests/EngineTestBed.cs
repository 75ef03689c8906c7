using DalreTia.Core;
using DalreTia.Engine;

namespace DalreTia.Tests;

/// <summary>
/// A temp source folder, a temp folder standing in for the backup drive, and the SQLite store.
/// </summary>
internal sealed class EngineTestBed : IDisposable
{
    public EngineTestBed(VerificationMode mode = VerificationMode.Standard)
    {
        Directory.CreateDirectory(SourceRoot);
        Directory.CreateDirectory(DriveRoot);
        Store = new SqliteBackupStateStore(Path.Combine(Root, "data", "state.db"));
        Store.InitializeAsync().GetAwaiter().GetResult();
        Runner = new BackupRunner(Store);
        Source = new BackupSource(Guid.NewGuid(), "Documents", SourceRoot, "alice");
        Profile = new BackupProfile(Guid.NewGuid(), "Test", [Source], VerificationMode: mode);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("dalretia-").FullName;
    public string SourceRoot => Path.Combine(Root, "source");
    public string DriveRoot => Path.Combine(Root, "drive");
    public SqliteBackupStateStore Store { get; }
    public BackupRunner Runner { get; }
    public BackupSource Source { get; }
    public BackupProfile Profile { get; }
    public DestinationMarker Marker { get; } = new() { DestinationId = Guid.NewGuid(), CreatedUtc = DateTimeOffset.UtcNow };
    public Guid MachineId { get; } = Guid.NewGuid();

    public BackupRunRequest Request(bool confirmUnusualChanges = false) => new(Profile,
        new VolumeIdentity(DriveRoot, "drive", null, null, "Drive", 1_000_000_000_000, 750_000_000_000, null, true, true),
        Marker, MachineId, "Test PC", confirmUnusualChanges);

    public Task<BackupRunResult> RunAsync(bool confirmUnusualChanges = false, CancellationToken cancellationToken = default, IProgress<BackupProgress>? progress = null)
        => Runner.RunAsync(Request(confirmUnusualChanges), cancellationToken, progress);

    public string MachineRoot => new BackupLayout(Request()).MachineRoot;

    public string CurrentCopy(string relativePath) => new BackupLayout(Request()).CurrentPath(Source, relativePath);

    /// <summary>
    /// Writes a source file with a write time that a later edit can tell apart.
    /// </summary>
    public void Write(string relativePath, string content, int minutesAgo = 60)
    {
        var path = Path.Combine(SourceRoot, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
    }

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// Reports on the runner's own thread, so a test can act at an exact point of a run.
/// </summary>
internal sealed class InlineProgress(Action<BackupProgress> report) : IProgress<BackupProgress>
{
    public void Report(BackupProgress value) => report(value);
}
