/*
 * Tests updates against a local HttpListener that serves a version manifest of 9.1.0 and a 15-byte
 * installer. The service is started with addresses that point at it and an installer command whose
 * log lands in the bed's folder. The first test follows a failed automatic check, a manual check,
 * an install and a check after the server is gone. The second test shows that a newer version is
 * installed without being asked, and that a saved setup with automatic updates off stops the check
 * at the next start. Helpers wait for update state and for the installer's log line.
 */
using System.Net;
using System.Net.Sockets;
using DalreTia.Shared;

namespace DalreTia.Tests;

[Collection(ServiceHostCollection.Name)]
public sealed class ServiceUpdateTests
{
    // The stand-in for Windows Installer records the package it was asked to install.
    private static readonly string Installer = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "msiexec"));

    [Fact]
    public async Task CheckForUpdatesReadsTheManifestAndInstallUpdateStartsTheInstaller()
    {
        await using var bed = new ServiceTestBed();
        // Only the port is picked here. Listening on it starts later.
        var port = FreePort();
        // Nothing serves the manifest yet, so the automatic check at start fails, and the next one is a day away.
        await StartAsync(bed, port);
        var automatic = await WaitForUpdateStatusAsync(bed, status => status.State == "Failed");
        Assert.StartsWith("The update check failed: ", automatic.Message);
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var serving = ServeAsync(server);

        // The service reports version 1.0.0, and the manifest offers 9.1.0, so an update is
        // available and can be installed.
        var check = (await bed.SendAsync(ServiceCommand.CheckForUpdates)).UpdateStatus!;
        Assert.Equal(("1.0.0", "9.1.0", true, true), (check.CurrentVersion, check.AvailableVersion, check.UpdateAvailable, check.CanInstall));

        // InstallUpdate answers with Installing as soon as the installer has been started. The log
        // line is read separately.
        Assert.Equal("Installing", (await bed.SendAsync(ServiceCommand.InstallUpdate)).UpdateStatus!.State);
        var downloaded = Path.Combine(bed.Root, "data", "updates", "setup.msi");
        Assert.Equal("installer bytes", File.ReadAllText(downloaded));
        // "installer bytes" is 15 bytes, so the log line shows the whole download reached the
        // installer.
        Assert.Contains($"installed {downloaded} (15 bytes)", await ReadInstallerLogAsync(bed));
        // The state stays Installing after the installer has run.
        Assert.Equal("Installing", (await bed.SendAsync(ServiceCommand.GetUpdateStatus)).UpdateStatus!.State);

        server.Stop();
        await serving;
        // With the server stopped, a manual check reports Failed.
        Assert.Equal("Failed", (await bed.SendAsync(ServiceCommand.CheckForUpdates)).UpdateStatus!.State);
    }

    [Fact]
    public async Task WithAutomaticUpdatesOnTheServiceInstallsANewerVersionOnItsOwn()
    {
        await using var bed = new ServiceTestBed();
        var port = FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var serving = ServeAsync(server);
        await StartAsync(bed, port);

        // No setup has been saved yet, and the start still checks the manifest and goes on to
        // install.
        Assert.Equal("9.1.0", (await WaitForUpdateStatusAsync(bed, status => status.State == "Installing")).AvailableVersion);
        Assert.Contains($"installed {Path.Combine(bed.Root, "data", "updates", "setup.msi")}", await ReadInstallerLogAsync(bed));

        // Turned off in the saved setup, a restart makes no automatic check.
        await bed.SetUpAsync(automaticUpdatesEnabled: false);
        await bed.StopAsync();
        await StartAsync(bed, port);
        // One second is long enough for an automatic check to show in the status if one were made.
        await Task.Delay(1000);
        var status = (await bed.SendAsync(ServiceCommand.GetUpdateStatus)).UpdateStatus!;
        Assert.Equal(("NotChecked", false), (status.State, status.AutomaticUpdatesEnabled));
        server.Stop();
        await serving;
    }

    private static Task StartAsync(ServiceTestBed bed, int port)
    {
        // The variable is set in this process, which also hosts the service, so the installer it
        // launches inherits the log path.
        Environment.SetEnvironmentVariable("MSIEXEC_STUB_LOG", Path.Combine(bed.Root, "msiexec.log"));
        return bed.StartAsync("--Updates:ManifestAddress", $"http://127.0.0.1:{port}/version.json",
            "--Updates:InstallerAddress", $"http://127.0.0.1:{port}/setup.msi", "--Updates:InstallerCommand", Installer);
    }

    private static async Task<UpdateStatus> WaitForUpdateStatusAsync(ServiceTestBed bed, Func<UpdateStatus, bool> condition)
    {
        // 100 tries at 100 ms apart gives about ten seconds.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var status = (await bed.SendAsync(ServiceCommand.GetUpdateStatus)).UpdateStatus!;
            if (condition(status)) return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("The update status did not reach the expected state.");
    }

    /// <summary>
    /// The installer log once the stand-in installer has written its line.
    /// </summary>
    private static async Task<string> ReadInstallerLogAsync(ServiceTestBed bed)
    {
        var installerLog = Path.Combine(bed.Root, "msiexec.log");
        var recorded = "";
        // The log is read until it ends with a line break, with up to 100 tries 50 ms apart. After
        // that, whatever was read is returned, even if it is empty.
        for (var attempt = 0; attempt < 100 && !recorded.EndsWith('\n'); attempt++)
        {
            await Task.Delay(50);
            recorded = File.Exists(installerLog) ? File.ReadAllText(installerLog) : "";
        }
        return recorded;
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port. Disposing the listener releases the port for
        // HttpListener.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task ServeAsync(HttpListener server)
    {
        try
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                // /version.json gets the manifest, and every other path gets the installer bytes.
                var body = context.Request.Url!.AbsolutePath == "/version.json" ? """{"version":"9.1.0"}"""u8.ToArray() : "installer bytes"u8.ToArray();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { }
    }
}
