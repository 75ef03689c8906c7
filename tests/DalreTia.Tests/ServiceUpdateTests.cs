using System.Net;
using System.Net.Sockets;
using DalreTia.Shared;

namespace DalreTia.Tests;

[Collection(ServiceHostCollection.Name)]
public sealed class ServiceUpdateTests
{
    [Fact]
    public async Task CheckForUpdatesReadsTheManifestAndInstallUpdateStartsTheInstaller()
    {
        await using var bed = new ServiceTestBed();
        var port = FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var serving = ServeAsync(server);
        // The stand-in for Windows Installer records the package it was asked to install.
        var installer = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "msiexec"));
        var installerLog = Path.Combine(bed.Root, "msiexec.log");
        Environment.SetEnvironmentVariable("MSIEXEC_STUB_LOG", installerLog);
        await bed.StartAsync("--Updates:ManifestAddress", $"http://127.0.0.1:{port}/version.json",
            "--Updates:InstallerAddress", $"http://127.0.0.1:{port}/setup.msi", "--Updates:InstallerCommand", installer);
        Assert.Equal("Not checked yet.", (await bed.SendAsync(ServiceCommand.GetUpdateStatus)).UpdateStatus!.Message);

        var check = (await bed.SendAsync(ServiceCommand.CheckForUpdates)).UpdateStatus!;
        Assert.Equal(("1.0.0", "9.1.0", true, true), (check.CurrentVersion, check.AvailableVersion, check.UpdateAvailable, check.CanInstall));

        Assert.Equal("Installing", (await bed.SendAsync(ServiceCommand.InstallUpdate)).UpdateStatus!.State);
        var downloaded = Path.Combine(bed.Root, "data", "updates", "setup.msi");
        Assert.Equal("installer bytes", File.ReadAllText(downloaded));
        var recorded = "";
        for (var attempt = 0; attempt < 100 && !recorded.EndsWith('\n'); attempt++)
        {
            await Task.Delay(50);
            recorded = File.Exists(installerLog) ? File.ReadAllText(installerLog) : "";
        }
        Assert.Contains($"installed {downloaded} (15 bytes)", recorded);
        Assert.Equal("Installing", (await bed.SendAsync(ServiceCommand.GetUpdateStatus)).UpdateStatus!.State);

        server.Stop();
        await serving;
        Assert.Equal("Failed", (await bed.SendAsync(ServiceCommand.CheckForUpdates)).UpdateStatus!.State);
    }

    private static int FreePort()
    {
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
                var body = context.Request.Url!.AbsolutePath == "/version.json" ? """{"version":"9.1.0"}"""u8.ToArray() : "installer bytes"u8.ToArray();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { }
    }
}
