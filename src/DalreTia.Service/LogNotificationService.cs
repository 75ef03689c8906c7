// Stand-in for Windows notifications: this machine has no notification area, so each notification
// is written to the service's log instead.
using DalreTia.Core;

namespace DalreTia.Service;

public sealed class LogNotificationService : INotificationService {
    private readonly ILogger<LogNotificationService> logger;
    public LogNotificationService(ILogger<LogNotificationService> logger) { this.logger = logger; }
    public Task NotifyAsync(string title, string message, CancellationToken cancellationToken = default) {
        logger.LogInformation("Notification: {Title}. {Message}", title, message);
        return Task.CompletedTask;
    }
}
