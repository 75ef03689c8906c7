/*
 * Runs the service in the same process through Program.StartAsync with command-line settings and
 * sends single JSON requests over its named pipe. A test creates a bed, calls StartAsync, usually
 * calls SetUpAsync, and then uses SendAsync or WaitForStatusAsync. StopAsync followed by
 * StartAsync simulates a restart on the same data folder. Disposing stops the host if it is
 * running and deletes the whole temp tree.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Service;
using DalreTia.Shared;
using Microsoft.Extensions.Hosting;

namespace DalreTia.Tests;

/// <summary>
/// Tests that start the service share its fixed pipe name, so they run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ServiceHostCollection
{
    public const string Name = "Service host";
}

/// <summary>
/// Starts the service as Program does, with its data folder, a simulated drive and a source folder in temp,
/// and talks to it through the pipe.
/// </summary>
internal sealed class ServiceTestBed : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and enums travel as their
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    private IHost? host;

    /// <summary>
    /// Root is set by its property initializer before this body runs, so both paths below point
    /// inside it.
    /// </summary>
    public ServiceTestBed()
    {
        Directory.CreateDirectory(DriveRoot);
        Directory.CreateDirectory(SourceRoot);
    }

    /// <summary>
    /// Each bed gets its own new temp folder, so data, drive and source never overlap between
    /// tests.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("dalretia-service-").FullName;
    public string DriveRoot => Path.Combine(Root, "drive");
    public string SourceRoot => Path.Combine(Root, "source");

    /// <summary>
    /// The drive and data settings come first and the caller's settings follow. The update tests
    /// use these extra settings for addresses and the installer command.
    /// </summary>
    public async Task StartAsync(params string[] settings) => host = await Program.StartAsync([
        "--DataDirectory", Path.Combine(Root, "data"), "--SimulatedVolumes:0:Path", DriveRoot,
        "--SimulatedVolumes:0:VolumeId", "test-drive", "--SimulatedVolumes:0:Label", "Test drive",
        "--Logging:LogLevel:Default", "Warning", .. settings]);

    public async Task StopAsync()
    {
        // StartAsync must have been called first. Setting host to null lets the service be started
        // again and lets DisposeAsync skip the stop.
        await host!.StopAsync();
        host.Dispose();
        host = null;
    }

    /// <summary>
    /// Each request opens a new connection, writes one JSON line and reads one JSON line back.
    /// </summary>
    public async Task<ServiceResponse> SendAsync(ServiceCommand command, SetupConfiguration? setup = null, Guid? backupId = null, string? sourcePath = null)
    {
        await using var pipe = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        using var reader = new StreamReader(pipe);
        // AutoFlush sends the request line right away. Without it, the read below would wait for a
        // reply to a request that was never sent.
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        var correlationId = Guid.NewGuid();
        await writer.WriteLineAsync(JsonSerializer.Serialize(new ServiceRequest(command, correlationId, setup, backupId, sourcePath), JsonOptions));
        var response = JsonSerializer.Deserialize<ServiceResponse>((await reader.ReadLineAsync())!, JsonOptions)!;
        // The reply must carry the request's correlation id.
        Assert.Equal(correlationId, response.CorrelationId);
        return response;
    }

    /// <summary>
    /// Saves a setup that backs up the source folder to the simulated drive.
    /// </summary>
    public async Task<ServiceStatus> SetUpAsync(bool triggerOnDriveConnection = true, bool automaticUpdatesEnabled = true)
    {
        // Setting the minimum interval to zero keeps a recent success from holding back a
        // drive-arrival backup in these tests.
        var response = await SendAsync(ServiceCommand.SaveSetup, new SetupConfiguration(DriveRoot, [SourceRoot], triggerOnDriveConnection,
            MinimumAutomaticIntervalHours: 0, AutomaticUpdatesEnabled: automaticUpdatesEnabled));
        Assert.True(response.Success, response.Error);
        return response.Status!;
    }

    public async Task<ServiceStatus> WaitForStatusAsync(Func<ServiceStatus, bool> condition)
    {
        // 600 tries at 100 ms apart gives about a minute before the wait gives up.
        for (var attempt = 0; attempt < 600; attempt++)
        {
            var status = (await SendAsync(ServiceCommand.GetStatus)).Status!;
            if (condition(status)) return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("The service did not reach the expected status.");
    }

    public async ValueTask DisposeAsync()
    {
        if (host != null) await StopAsync();
        // Deleting recursively removes the data, drive and source folders together.
        Directory.Delete(Root, true);
    }
}
