/*
 * Immutable record reporting update state, current and available versions, a message and install
 * flags.
 */
namespace DalreTia.Shared;

public sealed record UpdateStatus(
    string State,
    string CurrentVersion,
    string? AvailableVersion,
    string Message,
    bool UpdateAvailable = false,
    bool CanInstall = false,
    bool AutomaticUpdatesEnabled = true);
