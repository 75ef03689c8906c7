/*
 * Hashes a whole file with SHA-256 for the copy checks.
 */
using System.Security.Cryptography;

namespace DalreTia.Engine;

internal static class FileVerification
{
    /// <summary>
    /// The file's SHA-256 as lowercase hex.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        // Reads sequentially through a 1 MiB buffer; FileShare.Read lets others read but not write
        // while hashing.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
