/*
 * Reads and creates the identity marker kept on each backup drive. Reading returns null when the
 * drive has no marker and turns a null or unparsable file into InvalidDataException, so callers
 * can tell an unprepared drive from a damaged one.
 */
using System.Text.Json;
using DalreTia.Core;

namespace DalreTia.Engine;

/// <summary>
/// Keeps a drive's identity marker as JSON in its "PC Backups" folder.
/// </summary>
public sealed class DestinationMarkerStore : IDestinationMarkerStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IClock _clock;

    public DestinationMarkerStore(IClock clock) { _clock = clock; }

    public async Task<DestinationMarker?> ReadAsync(VolumeIdentity volume, CancellationToken cancellationToken = default)
    {
        var path = MarkerPath(volume);
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<DestinationMarker>(stream, JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("The backup drive's identity file is empty.");
        }
        catch (JsonException exception)
        {
            // The JSON error stays attached as the inner exception.
            throw new InvalidDataException("The backup drive's identity file is damaged.", exception);
        }
    }

    public async Task<DestinationMarker> CreateAsync(VolumeIdentity volume, CancellationToken cancellationToken = default)
    {
        // Every call makes a fresh destination id and creation time; nothing from an existing
        // marker is kept.
        var marker = new DestinationMarker { DestinationId = Guid.NewGuid(), CreatedUtc = _clock.UtcNow };
        // The PC Backups folder is created first, for a drive that doesn't have it yet.
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath(volume))!);
        await AtomicJson.WriteAsync(MarkerPath(volume), marker, JsonOptions, cancellationToken);
        return marker;
    }

    private static string MarkerPath(VolumeIdentity volume) => Path.Combine(volume.RootPath, "PC Backups", "backup-destination.json");
}
