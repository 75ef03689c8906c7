/*
 * Dispatches on the command-line arguments with list patterns and returns the exit code. The
 * restore branch lists a PC folder's finished backups, picks one, finds matching files and
 * restores each into the destination folder. The match branch prints the curated and the strong
 * package match for a name. Exit code 0 means a branch ran, 1 an empty backup list or a caught
 * failure, and 2 unrecognised arguments.
 */
using DalreTia.Core;
using DalreTia.Engine;

// A short example of the engine and core libraries: browse a backup date and restore files from it,
// or match an installed application's name to a package id.
try
{
    switch (args)
    {
        // At least four arguments are needed here. Anything after the destination lands in rest,
        // and only its first element is read, as a backup id; a malformed id throws
        // FormatException and ends with exit code 1.
        case ["restore", var machineRoot, var searchText, var destinationRoot, .. var rest]:
        {
            var catalog = new RestoreSnapshotCatalog();
            var points = await catalog.GetRestorePointsAsync(machineRoot);
            foreach (var point in points)
                Console.WriteLine($"Backup {point.BackupId:N} finished {point.CompletedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
            if (points.Count == 0)
            {
                Console.Error.WriteLine("This folder holds no finished backups.");
                return 1;
            }
            // Without a backup id, the newest backup date is used.
            var backupId = rest.Length > 0 ? Guid.Parse(rest[0]) : points[0].BackupId;
            var files = await catalog.FindFilesByNameAsync(machineRoot, backupId, searchText);
            if (files.Count == 0) Console.WriteLine("No file of that name is in this backup.");
            var restore = new RestoreService();
            foreach (var file in files)
            {
                var result = await restore.RestoreAsync(new RestoreRequest(machineRoot, file.RelativePath, destinationRoot, RestoreCollisionChoice.RenameRestoredCopy, file.DisplayPath));
                Console.WriteLine($"{file.DisplayPath}: {result.Message} {result.OutputPath}");
            }
            return 0;
        }
        case ["match", var displayName, .. var packageIds]:
        {
            var curated = ApplicationPackageMatcher.FindCurated(displayName);
            Console.WriteLine(curated is null ? "Curated: no match" : $"Curated: {curated.PackageId}");
            var strong = ApplicationPackageMatcher.ChooseStrongMatch(displayName, packageIds);
            Console.WriteLine(strong is null ? "Strong match: none" : $"Strong match: {strong.PackageId} ({strong.Confidence}, score {strong.Score})");
            return 0;
        }
        default:
            Console.Error.WriteLine("""
                Usage:
                  restore <the PC's folder on the drive> <part of a file name> <folder to restore into> [backup id]
                  match "<installed application's name>" [package ids...]
                """);
            return 2;
    }
}
catch (Exception exception) when (exception is InvalidDataException or ArgumentException or FormatException or IOException)
{
    // Only these four exception kinds become a message and exit code 1; any other exception leaves
    // the program unhandled.
    Console.Error.WriteLine(exception.Message);
    return 1;
}
