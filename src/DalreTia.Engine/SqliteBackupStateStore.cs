/*
 * Stores run history and current indexes in SQLite, opening a fresh connection for every call
 * through OpenAsync. InitializeAsync must run first to create the jobs and current_index tables.
 * Ids are stored as 32-digit hex text from the "N" format and times as UTC ticks, so history sorts
 * by start time and fingerprints read back with a zero offset. ReplaceCurrentIndexAsync swaps a
 * whole profile and destination pair's index in one transaction.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Core;
using Microsoft.Data.Sqlite;

namespace DalreTia.Engine;

/// <summary>
/// Keeps the backup history and each profile+destination pair's current index in one SQLite file.
/// </summary>
public sealed class SqliteBackupStateStore : IBackupStateStore
{
    /// <summary>
    /// Manifests are stored as the engine writes them: web casing and enums by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    private readonly string _databasePath;
    private readonly string _connectionString;

    public SqliteBackupStateStore(string databasePath)
    {
        // Resolved once here, so a relative path is fixed against the working directory at
        // construction time.
        _databasePath = Path.GetFullPath(databasePath);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The folder is created first, since opening creates the database file but not its
        // folders.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // IF NOT EXISTS makes repeated initialisation harmless but leaves any existing table as it
        // is.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS jobs (
                backup_id TEXT PRIMARY KEY,
                started_utc_ticks INTEGER NOT NULL,
                manifest_path TEXT NOT NULL,
                manifest_json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS current_index (
                profile_id TEXT NOT NULL,
                destination_id TEXT NOT NULL,
                index_key TEXT NOT NULL,
                length INTEGER NOT NULL,
                last_write_utc_ticks INTEGER NOT NULL,
                sha256 TEXT,
                PRIMARY KEY (profile_id, destination_id, index_key));
            """;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task RecordJobAsync(BackupManifest manifest, string manifestPath, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Recording the same backup id again replaces its row rather than failing.
        command.CommandText = "INSERT OR REPLACE INTO jobs (backup_id, started_utc_ticks, manifest_path, manifest_json) VALUES ($id, $started, $path, $json)";
        command.Parameters.AddWithValue("$id", manifest.BackupId.ToString("N"));
        // UtcTicks ignores the offset, so runs started under different local offsets still sort by
        // real time.
        command.Parameters.AddWithValue("$started", manifest.StartedUtc.UtcTicks);
        command.Parameters.AddWithValue("$path", manifestPath);
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(manifest, JsonOptions));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Every recorded run with its manifest path, newest first.
    /// </summary>
    public async Task<IReadOnlyList<(BackupManifest Manifest, string ManifestPath)>> ReadHistoryAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Runs that started at the same tick come back in no defined order.
        command.CommandText = "SELECT manifest_json, manifest_path FROM jobs ORDER BY started_utc_ticks DESC";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var history = new List<(BackupManifest, string)>();
        while (await reader.ReadAsync(cancellationToken))
            history.Add((JsonSerializer.Deserialize<BackupManifest>(reader.GetString(0), JsonOptions)!, reader.GetString(1)));
        return history;
    }

    /// <summary>
    /// Returns an empty dictionary when the pair has no rows, such as before the first run.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, FileFingerprint>> ReadCurrentIndexAsync(Guid profileId, Guid destinationId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT index_key, length, last_write_utc_ticks, sha256 FROM current_index WHERE profile_id = $profile AND destination_id = $destination";
        command.Parameters.AddWithValue("$profile", profileId.ToString("N"));
        command.Parameters.AddWithValue("$destination", destinationId.ToString("N"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Keys compare ignoring case, as the backup plan does.
        var index = new Dictionary<string, FileFingerprint>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
            index[reader.GetString(0)] = new FileFingerprint(reader.GetInt64(1), new DateTimeOffset(reader.GetInt64(2), TimeSpan.Zero), reader.IsDBNull(3) ? null : reader.GetString(3));
        return index;
    }

    public async Task ReplaceCurrentIndexAsync(Guid profileId, Guid destinationId, IReadOnlyDictionary<string, FileFingerprint> files, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The delete and all inserts are committed together. If anything throws first, disposing
        // the uncommitted transaction rolls it back and the old index stays.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using (var delete = connection.CreateCommand())
        {
            delete.CommandText = "DELETE FROM current_index WHERE profile_id = $profile AND destination_id = $destination";
            delete.Parameters.AddWithValue("$profile", profileId.ToString("N"));
            delete.Parameters.AddWithValue("$destination", destinationId.ToString("N"));
            await delete.ExecuteNonQueryAsync(cancellationToken);
        }
        await using var insert = connection.CreateCommand();
        insert.CommandText = "INSERT OR REPLACE INTO current_index (profile_id, destination_id, index_key, length, last_write_utc_ticks, sha256) VALUES ($profile, $destination, $key, $length, $time, $hash)";
        insert.Parameters.AddWithValue("$profile", profileId.ToString("N"));
        insert.Parameters.AddWithValue("$destination", destinationId.ToString("N"));
        // The parameters are created once and only their values change per row.
        var key = insert.Parameters.Add("$key", SqliteType.Text);
        var length = insert.Parameters.Add("$length", SqliteType.Integer);
        var time = insert.Parameters.Add("$time", SqliteType.Integer);
        var hash = insert.Parameters.Add("$hash", SqliteType.Text);
        // An empty dictionary leaves the pair with no rows at all.
        foreach (var file in files)
        {
            key.Value = file.Key;
            length.Value = file.Value.Length;
            time.Value = file.Value.LastWriteUtc.UtcTicks;
            // A missing hash is written as NULL; the cast lets ?? choose between a string and
            // DBNull.
            hash.Value = (object?)file.Value.Sha256 ?? DBNull.Value;
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Callers own and dispose the returned connection.
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
