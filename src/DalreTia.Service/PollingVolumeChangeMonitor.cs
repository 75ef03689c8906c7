/*
 * Polls volume discovery on a background loop every two seconds and compares each sorted list of
 * root paths with the previous one, ignoring case. It raises VolumesChanged on any difference.
 * Start launches the loop once, Stop cancels it, and DisposeAsync stops it and then waits for the
 * loop to end.
 */
using DalreTia.Core;

namespace DalreTia.Service;

/// <summary>
/// Re-discovers the volumes every few seconds and raises VolumesChanged when the set of roots changes.
/// </summary>
public sealed class PollingVolumeChangeMonitor : IVolumeChangeMonitor {
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private readonly IVolumeDiscovery discovery;
    private CancellationTokenSource? polling;
    private Task loop = Task.CompletedTask;
    public PollingVolumeChangeMonitor(IVolumeDiscovery volumeDiscovery) { discovery = volumeDiscovery; }
    public event EventHandler VolumesChanged = delegate { };
    public void Start() {
        // Calling Start while already polling does nothing. After Stop, Start begins a fresh loop.
        if (polling != null) return;
        polling = new CancellationTokenSource();
        loop = PollAsync(polling.Token);
    }
    public void Stop() { polling?.Cancel(); polling = null; }
    public async ValueTask DisposeAsync() { Stop(); await loop; }
    private async Task PollAsync(CancellationToken cancellationToken) {
        // Null until the first poll finishes, so the first discovery only sets the baseline and
        // never raises the event.
        string[]? known = null;
        try {
            while (true) {
                var roots = (await discovery.DiscoverAsync(cancellationToken)).Select(volume => volume.RootPath)
                    .Order(StringComparer.OrdinalIgnoreCase).ToArray();
                // Sorting first makes discovery order irrelevant: [E:\, d:\] and [D:\, e:\]
                // compare equal.
                if (known != null && !roots.SequenceEqual(known, StringComparer.OrdinalIgnoreCase)) VolumesChanged(this, EventArgs.Empty);
                known = roots;
                await Task.Delay(Interval, cancellationToken);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }
}
