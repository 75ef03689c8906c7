/*
 * Checks setup over the pipe. A new service is unconfigured, saving a setup on the simulated drive
 * configures it, and added source folders survive a restart. Bad or early requests get plain error
 * messages. A long run of requests and several open but silent connections do not stop requests
 * from being answered.
 */
using System.IO.Pipes;
using DalreTia.Shared;

namespace DalreTia.Tests;

[Collection(ServiceHostCollection.Name)]
public sealed class ServiceSetupTests
{
    [Fact]
    public async Task SetupIsSavedThroughThePipeAndSurvivesARestart()
    {
        await using var bed = new ServiceTestBed();
        await bed.StartAsync();
        Assert.False((await bed.SendAsync(ServiceCommand.GetStatus)).Status!.IsConfigured);
        // The simulated drive is offered under its configured label and is not registered until a
        // setup is saved on it.
        var drive = Assert.Single((await bed.SendAsync(ServiceCommand.GetSetupOptions)).SetupOptions!.Destinations, option => option.IsSimulated);
        Assert.Equal((bed.DriveRoot, "Test drive", false), (drive.RootPath, drive.DisplayName, drive.IsRegistered));

        await bed.SetUpAsync();
        var status = (await bed.SendAsync(ServiceCommand.GetStatus)).Status!;
        Assert.Equal((true, "Test drive", true), (status.IsConfigured, status.DestinationName, status.IsDriveConnected));
        // Backups are browsed under the "PC Backups" folder on the drive.
        Assert.StartsWith(Path.Combine(bed.DriveRoot, "PC Backups"), status.BackupBrowsePath);
        var extra = Directory.CreateDirectory(Path.Combine(bed.Root, "extra")).FullName;
        Assert.True((await bed.SendAsync(ServiceCommand.AddSourceFolder, sourcePath: extra)).Success);
        // The same folder with a trailing separator is also accepted, but the list after the
        // restart shows it only once.
        Assert.True((await bed.SendAsync(ServiceCommand.AddSourceFolder, sourcePath: extra + Path.DirectorySeparatorChar)).Success);

        // A full stop and start shows that the setup comes back from the data folder and not from
        // memory.
        await bed.StopAsync();
        await bed.StartAsync();
        var options = (await bed.SendAsync(ServiceCommand.GetSetupOptions)).SetupOptions!;
        Assert.Equal([bed.SourceRoot, extra], options.Current.SourcePaths);
        Assert.True(Assert.Single(options.Destinations, option => option.IsSimulated).IsRegistered);
        Assert.True((await bed.SendAsync(ServiceCommand.GetStatus)).Status!.IsConfigured);
    }

    [Fact]
    public async Task BadRequestsAnswerWithAPlainError()
    {
        await using var bed = new ServiceTestBed();
        await bed.StartAsync();
        var elsewhere = Directory.CreateDirectory(Path.Combine(bed.Root, "not a drive")).FullName;

        // A folder that is not a known drive is refused as not connected.
        var notConnected = await bed.SendAsync(ServiceCommand.SaveSetup, new SetupConfiguration(elsewhere, [bed.SourceRoot]));
        // SaveSetup without a configuration counts as an incomplete command.
        var incomplete = await bed.SendAsync(ServiceCommand.SaveSetup);
        // Adding a folder before any setup exists is refused with its own message.
        var beforeSetup = await bed.SendAsync(ServiceCommand.AddSourceFolder, sourcePath: bed.SourceRoot);

        Assert.Equal((false, "The backup drive is not connected."), (notConnected.Success, notConnected.Error));
        Assert.Equal((false, "Unsupported or incomplete command."), (incomplete.Success, incomplete.Error));
        Assert.Equal((false, "Set up your backup before adding folders."), (beforeSetup.Success, beforeSetup.Error));
    }

    [Fact]
    public async Task RequestsAreAnsweredOneAfterAnotherAndWhileFourOthersAreInProgress()
    {
        await using var bed = new ServiceTestBed();
        await bed.StartAsync();
        // A client that polls sends each request as soon as the last is answered.
        for (var request = 0; request < 1000; request++)
            Assert.True((await bed.SendAsync(ServiceCommand.GetStatus)).Success);

        // These four connections send nothing and stay open while another request is made.
        var inProgress = new List<NamedPipeClientStream>();
        for (var request = 0; request < 4; request++)
        {
            inProgress.Add(new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous));
            await inProgress[^1].ConnectAsync(10_000);
        }

        // The fifth request must be answered within ten seconds even though the four silent
        // connections are still open.
        Assert.True((await bed.SendAsync(ServiceCommand.GetStatus).WaitAsync(TimeSpan.FromSeconds(10))).Success);
        // Closing the silent connections frees the pipe before the service is stopped.
        foreach (var pipe in inProgress) await pipe.DisposeAsync();
    }
}
