namespace DalreTia.Core;

/// <summary>
/// Per-user known-folder locations (Desktop, Documents, Pictures, Downloads, Music, Videos).
/// </summary>
public interface IKnownFolderResolver
{
    /// <param name="ownerName">A username for another account's profile, or null for the
    /// current process's own profile.</param>
    IReadOnlyList<BackupSource> ResolvePersonalFolders(string? ownerName);
}
