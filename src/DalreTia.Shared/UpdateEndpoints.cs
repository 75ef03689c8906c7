/*
 * Fixed addresses for a version manifest and its installer package.
 */
namespace DalreTia.Shared;

public static class UpdateEndpoints
{
    /// <summary>
    /// Consts are compiled into calling assemblies, so changing them requires rebuilding those
    /// callers.
    /// </summary>
    public const string ManifestAddress = "https://www.updates-host.example/apps/backup-version.json";
    public const string InstallerAddress = "https://www.updates-host.example/apps/backupinstaller.msi";
}
