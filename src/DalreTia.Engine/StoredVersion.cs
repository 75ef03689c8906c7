/*
 * Immutable record of one stored version's ID, path, backup time and size.
 */
namespace DalreTia.Engine;

public sealed record StoredVersion(
    Guid VersionId,
    string LogicalPath,
    DateTimeOffset BackedUpUtc,
    long AllocatedBytes);
