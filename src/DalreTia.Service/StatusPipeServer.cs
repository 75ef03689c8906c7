/*
 * Runs a local named-pipe server where each connection carries one JSON request line and gets back
 * one JSON response line. ExecuteAsync accepts connections in a loop and starts a ProcessAsync
 * task for each. That task runs HandleAsync, which parses the request, sends it to the state,
 * setup, backup or update coordinators, and writes the reply. Folder checks for setup changes run
 * under the pipe client's identity, and saving then runs under the service's own. On Windows the
 * pipe carries an access list; elsewhere it is created without one.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalreTia.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalreTia.Service;

public sealed class StatusPipeServer : BackgroundService {
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively. The enum
    /// converter writes commands and other enums as names rather than numbers, so the desktop side
    /// must use matching settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly ServiceState state; private readonly SetupCoordinator setup;
    private readonly BackupCoordinator backup; private readonly UpdateCoordinator update;
    private readonly ILogger<StatusPipeServer> logger;
    public StatusPipeServer(ServiceState serviceState, SetupCoordinator setupCoordinator,
        BackupCoordinator backupCoordinator,
        UpdateCoordinator updateCoordinator,
        ILogger<StatusPipeServer> logger) {
        state = serviceState; setup = setupCoordinator; backup = backupCoordinator; update = updateCoordinator; this.logger = logger;
    }
    /// <summary>
    /// Each accepted connection gets its own task. Shutdown disposes the instance that is still
    /// listening, then waits for all in-flight requests.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        var activeRequests = new List<Task>();
        var pipe = CreatePipe();
        try {
            while (!stoppingToken.IsCancellationRequested) {
                // The idle instance is disposed before the error is rethrown. The outer filter
                // absorbs cancellation at shutdown; any other error leaves ExecuteAsync without
                // waiting for active requests.
                try { await pipe.WaitForConnectionAsync(stoppingToken); }
                catch { await pipe.DisposeAsync(); throw; }
                // Pruning on every accept keeps the list bounded by the requests still running,
                // not by all requests ever served.
                activeRequests.RemoveAll(task => task.IsCompleted);
                // The next instance listens before this request can end: on Unix, ending the last instance closes the pipe
                // and drops a client that connects meanwhile.
                var connected = pipe; pipe = CreatePipe();
                // The task is not awaited, so the loop can listen again at once. ProcessAsync
                // takes ownership of the connected instance and disposes it.
                activeRequests.Add(ProcessAsync(connected, stoppingToken));
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {}
        // After cancellation this is the fresh, never-connected instance created on the last pass.
        await pipe.DisposeAsync();
        // Requests share the stopping token, so their pending reads and coordinator calls are
        // cancelled and this wait should end promptly.
        await Task.WhenAll(activeRequests);
    }
    /// <summary>
    /// Catches anything HandleAsync lets through, such as a failed reply write to a client that
    /// already left. One bad connection is only logged and does not fault the task awaited at
    /// shutdown.
    /// </summary>
    private async Task ProcessAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken) {
        await using (pipe) {
            try { await HandleAsync(pipe, cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {}
            catch (Exception exception) when (exception is not OperationCanceledException) {
                TryLogWarning(exception, "Rejected an invalid local request");
            }
        }
    }
    /// <summary>
    /// Serves exactly one request per connection: it reads one line, writes one line and returns,
    /// after which the pipe is disposed.
    /// </summary>
    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken) {
        // leaveOpen is needed because ProcessAsync owns the pipe; otherwise disposing the reader
        // would close it before the reply is written.
        using var reader = new StreamReader(pipe, leaveOpen: true);
        // AutoFlush pushes the reply into the pipe before the writer and pipe are disposed.
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        // Stays empty if the line cannot be read or parsed, so those error replies carry an empty
        // correlation id.
        var correlationId = Guid.Empty;
        ServiceResponse response;
        try {
            var line = await reader.ReadLineAsync(cancellationToken);
            // A null result means the client closed without sending a line. The length limit is
            // applied only after the whole line has been read.
            if (line == null || line.Length > IpcConstants.MaximumMessageCharacters) throw new InvalidDataException("The request is empty or too large.");
            var request = JsonSerializer.Deserialize<ServiceRequest>(line, JsonOptions) ?? throw new InvalidDataException("The request is empty.");
            correlationId = request.CorrelationId;
            // Arms with a when guard fall through to the default arm if their data is missing. For
            // example, SaveSetup with no Setup returns "Unsupported or incomplete command."
            // instead of throwing.
            response = request.Command switch {
                ServiceCommand.GetStatus => new ServiceResponse(request.CorrelationId, true, Status: state.Get()),
                ServiceCommand.GetSetupOptions => new ServiceResponse(request.CorrelationId, true,
                        SetupOptions: await setup.GetOptionsAsync(cancellationToken)),
                ServiceCommand.SaveSetup when request.Setup != null => await SaveAsync(pipe, request, cancellationToken),
                ServiceCommand.StartBackup => new ServiceResponse(request.CorrelationId, true,
                    Status: await backup.RunNowAsync(cancellationToken)),
                ServiceCommand.CancelBackup => new ServiceResponse(request.CorrelationId, true,
                    Status: backup.CancelActiveBackup()),
                ServiceCommand.PauseAutomaticBackup => new ServiceResponse(request.CorrelationId, true,
                    Status: await backup.SetPausedAsync(true, cancellationToken)),
                ServiceCommand.ResumeAutomaticBackup => new ServiceResponse(request.CorrelationId, true,
                    Status: await backup.SetPausedAsync(false, cancellationToken)),
                ServiceCommand.AddSourceFolder when !string.IsNullOrWhiteSpace(request.SourcePath) =>
                    await AddSourceFolderAsync(pipe, request, cancellationToken),
                ServiceCommand.GetHistory => new ServiceResponse(request.CorrelationId, true,
                    History: await backup.GetHistoryAsync(cancellationToken)),
                ServiceCommand.GetHistoryDetails when request.BackupId is { } backupId =>
                    new ServiceResponse(request.CorrelationId, true,
                        HistoryDetails: await backup.GetHistoryDetailsAsync(backupId, cancellationToken)),
                ServiceCommand.GetUpdateStatus => new ServiceResponse(request.CorrelationId, true,
                    UpdateStatus: update.GetStatus()),
                ServiceCommand.CheckForUpdates => new ServiceResponse(request.CorrelationId, true,
                    UpdateStatus: await update.CheckAsync(true, cancellationToken)),
                ServiceCommand.InstallUpdate => new ServiceResponse(request.CorrelationId, true,
                    UpdateStatus: await update.InstallAsync(false, cancellationToken)),
                _ => new ServiceResponse(request.CorrelationId, false, Error: "Unsupported or incomplete command.")
            };
        } catch (Exception exception) when (exception is not OperationCanceledException) {
            // Every failure except cancellation still gets a reply, with success false and the
            // exception message. Cancellation goes on to ProcessAsync and no reply is sent.
            TryLogWarning(exception, "Local command failed");
            response = new ServiceResponse(correlationId, false, Error: FriendlyRequestError(exception));
        }
        // The serializer writes unindented JSON, so the response fits on the single line the
        // client reads.
        await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions).AsMemory(), cancellationToken);
    }
    /// <summary>
    /// JSON parse errors get an explanatory prefix; all other exceptions pass their message through
    /// unchanged.
    /// </summary>
    private static string FriendlyRequestError(Exception exception) => exception switch {
        JsonException => "The desktop app sent settings the service could not read: " + exception.Message,
        InvalidDataException => exception.Message,
        _ => exception.Message
    };
    /// <summary>
    /// Logging errors are swallowed, so they cannot replace the error reply or fault the request
    /// task.
    /// </summary>
    private void TryLogWarning(Exception exception, string message) {
        try { logger.LogWarning(exception, message); } catch { }
    }
    private async Task<ServiceResponse> SaveAsync(NamedPipeServerStream pipe, ServiceRequest request,
        CancellationToken cancellationToken) {
        // The check runs synchronously while impersonating the client. Any exception it throws
        // comes out of RunAsClient and stops the save before anything is stored.
        pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
            ValidateClientCanReadSources(request.Setup!)
        ));
        // The save runs only after impersonation has ended, under the service's own identity.
        await setup.SaveAsync(request.Setup!, cancellationToken);
        return new ServiceResponse(request.CorrelationId, true, Status: state.Get());
    }
    private async Task<ServiceResponse> AddSourceFolderAsync(NamedPipeServerStream pipe, ServiceRequest request,
        CancellationToken cancellationToken) {
        string? sourcePath = null;
        pipe.RunAsClient(new PipeStreamImpersonationWorker(() => {
            // The path is resolved to an absolute form; a relative path resolves against the
            // service process's current directory. A trailing separator is trimmed, so "C:\Data\"
            // becomes "C:\Data", while a root such as "C:\" stays as it is.
            sourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.SourcePath!));
            if (!Directory.Exists(sourcePath)) throw new DirectoryNotFoundException("That folder is no longer available.");
        }));
        // sourcePath was set inside the callback. It is non-null here because RunAsClient returned
        // without throwing.
        var status = await setup.AddSourceFolderAsync(sourcePath!, cancellationToken);
        return new ServiceResponse(request.CorrelationId, true, Status: status);
    }
    /// <summary>
    /// Directory.Exists returns false when the caller cannot see a folder, so that case is reported
    /// as access denied. Listing one entry forces a real read, which throws if the caller can see
    /// the folder but not list it; Take(1) keeps the cost to a single entry.
    /// </summary>
    private static void ValidateClientCanReadSources(SetupConfiguration setup) {
        foreach (var source in setup.SourcePaths) {
            if (!Directory.Exists(source))
                throw new UnauthorizedAccessException("A selected source is not accessible to the requesting user.");
            _ = Directory.EnumerateFileSystemEntries(source).Take(1).ToArray();
        }
        if (!Directory.Exists(setup.DestinationRootPath))
            throw new UnauthorizedAccessException("The selected destination is not accessible to the requesting user.");
        _ = Directory.EnumerateFileSystemEntries(setup.DestinationRootPath).Take(1).ToArray();
    }
    /// <summary>
    /// Every call makes a new server instance. The maximum instance count lets a new one listen
    /// while earlier ones still serve clients.
    /// </summary>
    private static NamedPipeServerStream CreatePipe() {
        // Pipe ACLs exist only on Windows; elsewhere the pipe is a Unix socket with the same settings.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(IpcConstants.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.WriteThrough, 8192, 8192);
        // Deny rules take precedence over allow rules. A network logon is refused even though it
        // is also an authenticated user, while local users get read/write and SYSTEM and
        // Administrators get full control.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(IpcConstants.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.WriteThrough,
            8192, 8192,
            security);
    }
}
