using DalreTia.Core;

namespace DalreTia.Engine;

/// <summary>
/// Restores one backed-up file, as a <see cref="RestoreSnapshotFile"/> gives it, into a folder
/// that the user chose.
/// </summary>
public sealed class RestoreService
{
    /// <summary>
    /// The copy goes to a temporary file beside the output and is then moved into place, keeping
    /// the backed-up copy's last write time. An existing file is handled by the collision choice.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(RestoreRequest request, CancellationToken cancellationToken = default)
    {
        var backedUp = SafePath.CombineRelative(request.BackupRoot, request.RelativePath);
        if (request.DestinationRoot is null)
        {
            return new RestoreResult(false, string.Empty, "Choose a folder to restore the file into.");
        }

        var output = SafePath.CombineRelative(request.DestinationRoot, request.DestinationRelativePath ?? request.RelativePath);
        if (!File.Exists(backedUp))
        {
            return new RestoreResult(false, output, "The backed-up copy of this file is missing from the backup drive.");
        }

        if (File.Exists(output))
        {
            switch (request.CollisionChoice)
            {
                case RestoreCollisionChoice.Skip:
                    return new RestoreResult(false, output, "A file with this name is already there, so it was left as it is.");
                case RestoreCollisionChoice.KeepNewer when File.GetLastWriteTimeUtc(output) >= File.GetLastWriteTimeUtc(backedUp):
                    return new RestoreResult(false, output, "The file already there is newer, so it was kept.");
                case RestoreCollisionChoice.RenameRestoredCopy:
                    output = RenamedPath(output);
                    break;
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var temporary = output + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var input = new FileStream(backedUp, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous))
            await using (var copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                await input.CopyToAsync(copy, cancellationToken);
            }

            File.SetLastWriteTimeUtc(temporary, File.GetLastWriteTimeUtc(backedUp));
            File.Move(temporary, output, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }

        return new RestoreResult(true, output, "The file was restored.");
    }

    /// <summary>
    /// "name (restored).ext", then "name (restored 2).ext" and so on, whichever is free first.
    /// </summary>
    private static string RenamedPath(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var number = 1; ; number++)
        {
            var candidate = Path.Combine(folder, number == 1 ? $"{name} (restored){extension}" : $"{name} (restored {number}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }
}
