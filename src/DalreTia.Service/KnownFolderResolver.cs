using DalreTia.Core;

namespace DalreTia.Service;

/// <summary>
/// The personal folders of the owner's profile that exist: the current user's, or another account's
/// profile folder beside it.
/// </summary>
public sealed class KnownFolderResolver : IKnownFolderResolver {
    private static readonly string[] FolderNames = ["Desktop", "Documents", "Pictures", "Downloads", "Music", "Videos"];
    public IReadOnlyList<BackupSource> ResolvePersonalFolders(string? ownerName) {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (ownerName != null) profile = Path.Combine(Path.GetDirectoryName(profile)!, ownerName);
        return FolderNames.Select(name => Path.Combine(profile, name)).Where(Directory.Exists)
            .Select(path => new BackupSource(BackupCoordinator.SourceId(path), Path.GetFileName(path), path, ownerName ?? Environment.UserName))
            .ToList();
    }
}
