using DalreTia.Shared;

namespace DalreTia.Service;

/// <summary>
/// The current ServiceStatus; the coordinators change it, one change at a time.
/// </summary>
public sealed class ServiceState {
    private readonly object gate = new();
    private ServiceStatus status = new("NotConfigured", "Set up your backup",
        "Choose the folders to back up and a backup drive.", false, false, false, true, 0, "", "", null, null);
    public ServiceStatus Get() { lock (gate) return status; }
    public ServiceStatus Update(Func<ServiceStatus, ServiceStatus> change) { lock (gate) return status = change(status); }
}
