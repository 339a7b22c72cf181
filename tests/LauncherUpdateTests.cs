/*
 * Checks the launcher's self-update path. A package served by setup.Server is downloaded, then
 * kept or deleted according to its SHA-256. Version strings are compared with the running version.
 * UpdaterBootstrap must start the updater from a copied folder with the expected arguments.
 */
using Talmerel.Models;
using Talmerel.Services;
using Xunit;

namespace Talmerel.Tests;

public class LauncherUpdateTests
{
    [Fact]
    public async Task AnUpdateIsDownloadedAndVerifiedOrDeleted()
    {
        using var setup = await Setup.SignedIn();
        var updates = new LauncherUpdateService(setup.Downloads, new HashService(), new LogService(setup.Root));
        byte[] package = Setup.Zip(("Talmerel.exe", "nuevo"));
        LauncherUpdateManifest update = new() { Version = "9.1", Download = setup.Server.AddPackage(90, package), Sha256 = Setup.Sha256(package) };

        var zip = await updates.DownloadUpdateAsync(update);
        try { Assert.Equal(package, File.ReadAllBytes(zip)); }
        finally { File.Delete(zip); }

        // A hash of other bytes makes the same download fail its check, and the folder listings
        // before and after show that the rejected file is not left behind.
        update.Sha256 = Setup.Sha256([1]);
        var folder = Path.GetDirectoryName(zip)!;
        var before = Directory.GetFiles(folder);
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadUpdateAsync(update));
        Assert.Equal(before, Directory.GetFiles(folder));
    }

    [Fact]
    public void OnlyANewerReadableVersionIsAnUpdate()
    {
        using var setup = new Setup();
        var updates = new LauncherUpdateService(setup.Downloads, new HashService(), new LogService(setup.Root));
        var current = updates.GetCurrentVersion();

        Assert.True(updates.IsUpdateAvailable(new() { Version = new Version(current.Major + 1, 0).ToString() }));
        Assert.False(updates.IsUpdateAvailable(new() { Version = current.ToString() }));
        // A version string that doesn't parse is never treated as an update.
        Assert.False(updates.IsUpdateAvailable(new() { Version = "nueva" }));
    }

    [Fact]
    public void TheUpdaterRunsFromACopyOfItsFolderWithTheArgumentsAndTheArchiveHash()
    {
        using var setup = new Setup();
        var folder = Directory.CreateDirectory(Path.Combine(setup.Root, "app")).FullName;
        var received = Path.Combine(setup.Root, "received.txt");
        var updater = Path.Combine(folder, "updater.sh");
        // The script writes its working directory and then each argument, one per line, so the
        // test can see where and how it was started.
        File.WriteAllText(updater, $"#!/bin/sh\nprintf '%s\\n' \"$(pwd)\" \"$@\" > '{received}'\n");
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var zip = Path.Combine(setup.Root, "update.zip");
        File.WriteAllBytes(zip, [1, 2, 3]);

        // Waiting for exit ensures received.txt is complete before it is read.
        using (var process = UpdaterBootstrap.Start(updater, zip, folder, "/bin/true", 42)) process.WaitForExit();

        var lines = File.ReadAllLines(received);
        // The first line is the working directory: a run folder under the temp path that holds a
        // copy of the script, not the app folder itself.
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "TalmerelUpdateRuns"), lines[0]);
        Assert.True(File.Exists(Path.Combine(lines[0], "updater.sh")));
        // The last value is the SHA-256 of the archive bytes {1, 2, 3}, as uppercase hex from
        // Convert.ToHexString.
        Assert.Equal(["--pid", "42", "--zip", zip, "--target", folder, "--launch", "/bin/true", "--sha256", Setup.Sha256([1, 2, 3])], lines[1..]);
        // The copied run folder still exists after the updater exits, so the test removes it.
        Directory.Delete(lines[0], true);
    }
}
