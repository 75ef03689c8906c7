namespace DalreTia.Core;

/// <summary>
/// Abstraction over the current time so trigger policy and lifecycle logic can be
/// exercised deterministically with a fake clock.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Use this instead of DateTimeOffset.UtcNow so tests can substitute a fake clock.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
