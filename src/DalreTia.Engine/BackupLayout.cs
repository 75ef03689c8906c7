/*
 * Builds every path of a backup run under a "PC Backups" root beneath the destination. Each
 * machine has a folder holding current copies under "My Files", older copies under "Previous
 * Versions", and metadata under ".BackupApp". Source folders nest an owner segment above a
 * friendly-name segment tagged with an id prefix.
 */
using System.Security.Cryptography;
using System.Text;
using DalreTia.Core;

namespace DalreTia.Engine;

internal sealed class BackupLayout
{
    public BackupLayout(BackupRunRequest request)
    {
        var root = Path.GetFullPath(request.Destination.RootPath);
        PcBackupsRoot = Path.Combine(root, "PC Backups");
        // "N" formats the id as 32 hex digits with no hyphens, and [..8] keeps the first eight, so
        // the folder reads like "Office [1a2b3c4d]".
        MachineRoot = Path.Combine(PcBackupsRoot, $"{SafePath.SafeSegment(request.MachineName, "Windows PC")} [{request.MachineId.ToString("N")[..8]}]");
    }
    public string PcBackupsRoot { get; }
    public string MachineRoot { get; }
    public string MetadataRoot => Path.Combine(MachineRoot, ".BackupApp");
    public string ManifestsRoot => Path.Combine(MetadataRoot, "manifests");
    public string StagingRoot(Guid backupId) => Path.Combine(MetadataRoot, "staging", backupId.ToString("N"));
    public string ResumePath(BackupSource source, string relativePath, FileFingerprint fingerprint)
    {
        // The resume name hashes the source id, the slash-normalized path, the length and the
        // last-write ticks. A changed length or timestamp therefore gives a different partial
        // file.
        var identity = $"{source.Id:N}|{relativePath.Replace('\\', '/')}|{fingerprint.Length}|{fingerprint.LastWriteUtc.UtcTicks}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        return Path.Combine(MetadataRoot, "resume", hash + ".backup-partial");
    }
    public string JournalPath(Guid backupId) => Path.Combine(MetadataRoot, "journals", $"{backupId:N}.json");
    public string CurrentPath(BackupSource source, string relativePath) => SafePath.CombineRelative(Path.Combine(MachineRoot, "My Files", SourceSegment(source)), relativePath);
    public string CurrentSourceRoot(BackupSource source) => Path.Combine(MachineRoot, "My Files", SourceSegment(source));
    public string VersionsDirectory(BackupSource source, string relativePath)
    {
        var directory = Path.GetDirectoryName(relativePath);
        var basePath = Path.Combine(MachineRoot, "Previous Versions", SourceSegment(source));
        // A file at the source root has no directory part, so its versions go straight into the
        // source's base folder.
        return string.IsNullOrEmpty(directory) ? basePath : SafePath.CombineRelative(basePath, directory);
    }
    /// <summary>
    /// Backslashes become forward slashes, so the same file yields one key whichever separator the
    /// relative path uses.
    /// </summary>
    public static string IndexKey(BackupSource source, string relativePath) => $"{source.Id:N}/{relativePath.Replace('\\', '/')}";
    private static string SourceSegment(BackupSource source) => Path.Combine(SafePath.SafeSegment(source.OwnerName, "User"), $"{SafePath.SafeSegment(source.FriendlyName, "Files")} [{source.Id.ToString("N")[..8]}]");
}
