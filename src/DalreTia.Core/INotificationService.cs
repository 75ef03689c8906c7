namespace DalreTia.Core;

/// <summary>
/// Best-effort user-facing notifications.
/// </summary>
public interface INotificationService
{
    /// <summary>Shows a notification.</summary>
    Task NotifyAsync(string title, string message, CancellationToken cancellationToken = default);
}
