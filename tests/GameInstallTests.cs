/*
 * Tests the game installer end to end, each against a signed-in setup that is disposed when the
 * test ends. Every test publishes a package, runs InstallAsync and checks the results on disk:
 * extracted files, version.json, the integrity inventory, the library's known-games map and the
 * saved settings. The cases cover a first install, a custom library root, an update, verification
 * with repair, refused installs and cancellation. Every case, whether it succeeds or fails, must
 * leave no files in the work area.
 */
using Talmerel.Exceptions;
using Talmerel.Models;
using Talmerel.Services;
using Xunit;

namespace Talmerel.Tests;

public class GameInstallTests
{
    [Fact]
    public async Task InstallPutsThePackageInTheLibraryWithItsVersionAndInventory()
    {
        using var setup = await Setup.SignedIn();
        var game = setup.Publish(1, "1.0", ("Aurora.exe", "v1"), ("Data/world.dat", "mundo"));
        var progress = new Recorder<DownloadProgressInfo>();

        await setup.Installer.InstallAsync(game, progress);

        Assert.Equal("mundo", File.ReadAllText(Path.Combine(setup.GameFolder, "Data", "world.dat")));
        // The text is compared exactly, so any change to how version.json is written breaks this
        // check.
        Assert.Equal("{\"Version\":\"1.0\"}", File.ReadAllText(Path.Combine(setup.GameFolder, "version.json")));
        var inventory = GameIntegrityService.Read(setup.GameFolder, "aurora")!;
        // Inventory paths use forward slashes on every platform, and they are sorted first so the
        // order of enumeration does not matter.
        Assert.Equal(["Aurora.exe", "Data/world.dat"], inventory.Files.Select(f => f.Path).Order());
        Assert.Equal(game.Sha256, inventory.PackageSha256);
        // The key is stored as "aurora" (see the next test), so this upper-case lookup works only
        // because KnownGames matches keys without regard to case.
        Assert.Equal("1.0", setup.Library.KnownGames["AURORA"]);
        Assert.Equal("1.0", new SettingsService(setup.Root).Settings.InstalledGameVersions["aurora"]);
        Assert.NotEmpty(progress.Reports);
        Assert.Empty(setup.WorkFiles());
        // An executable path that climbs out of the game folder must be refused by the launcher.
        game.Executable = "../Aurora.exe";
        Assert.Throws<InvalidDataException>(() => new GameLauncherService().Launch(game, setup.GameFolder));
    }

    [Fact]
    public async Task ACustomLibraryWorksInItsOwnWorkFolder()
    {
        using var setup = await Setup.SignedIn();
        // The library path is changed after the setup is built, so the installer has to read the
        // setting when it installs and not earlier.
        setup.Settings.Settings.GameLibraryPath = Directory.CreateDirectory(Path.Combine(setup.Root, "Biblioteca")).FullName;

        await setup.Installer.InstallAsync(setup.Publish(1, "1.0", ("Aurora.exe", "v1")));

        Assert.True(File.Exists(Path.Combine(setup.Root, "Biblioteca", "aurora", "Aurora.exe")));
        Assert.Equal(["aurora"], setup.Library.KnownGames.Keys);
        // The work folder sits inside the custom library, and the root's Temp folder is never
        // created.
        Assert.Empty(Directory.GetFiles(Path.Combine(setup.Root, "Biblioteca", ".talmerel-work"), "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(setup.Root, "Temp")));
    }

    [Fact]
    public async Task AnUpdateReplacesThePackageAndKeepsTheUsersFiles()
    {
        using var setup = await Setup.SignedIn();
        await setup.Installer.InstallAsync(setup.Publish(1, "1.0", ("Aurora.exe", "v1"), ("Data/old.dat", "viejo"), ("Saves/slot.sav", "de fábrica")));
        // The user edits a save file that the package ships and adds a file the package never
        // listed.
        File.WriteAllText(Path.Combine(setup.GameFolder, "Saves", "slot.sav"), "partida");
        File.WriteAllText(Path.Combine(setup.GameFolder, "notas.txt"), "mías");

        // Version 2 drops Data/old.dat but still ships Saves/slot.sav.
        await setup.Installer.InstallAsync(setup.Publish(2, "2.0", ("Aurora.exe", "v2"), ("Saves/slot.sav", "de fábrica")));

        Assert.Equal("v2", File.ReadAllText(Path.Combine(setup.GameFolder, "Aurora.exe")));
        // The edited save survives even though the package ships it. A file dropped from the
        // package is removed, and a file the package never listed is kept.
        Assert.Equal("partida", File.ReadAllText(Path.Combine(setup.GameFolder, "Saves", "slot.sav")));
        Assert.Equal("mías", File.ReadAllText(Path.Combine(setup.GameFolder, "notas.txt")));
        Assert.False(File.Exists(Path.Combine(setup.GameFolder, "Data", "old.dat")));
        Assert.Equal("2.0", setup.Library.KnownGames["aurora"]);
        Assert.Empty(setup.WorkFiles());
    }

    [Fact]
    public async Task VerificationFindsDamageAndARepairMendsIt()
    {
        using var setup = await Setup.SignedIn();
        var game = setup.Publish(1, "1.0", ("Aurora.exe", "v1"), ("Data/a.dat", "a"), ("Data/b.dat", "b"), ("Saves/slot.sav", "s"));
        await setup.Installer.InstallAsync(game);
        var progress = new Recorder<VerificationProgress>();

        var valid = await GameIntegrityService.VerifyAsync(setup.GameFolder, "aurora", progress, default);
        Assert.True(valid.IsValid);
        // The user's saves are left out of the check.
        Assert.Equal(3, valid.CheckedFiles);
        // The path is taken from the report itself, so only the final count of 3 of 3 is pinned.
        Assert.Equal(new VerificationProgress(3, 3, progress.Reports[^1].Path), progress.Reports[^1]);

        // Changed content, a deleted file and an edited save: only the first two should be
        // reported.
        File.WriteAllText(Path.Combine(setup.GameFolder, "Data", "a.dat"), "x");
        File.Delete(Path.Combine(setup.GameFolder, "Data", "b.dat"));
        File.WriteAllText(Path.Combine(setup.GameFolder, "Saves", "slot.sav"), "partida");
        var damaged = await GameIntegrityService.VerifyAsync(setup.GameFolder, "aurora", null, default);
        Assert.False(damaged.IsValid);
        Assert.Equal(["Data/a.dat"], damaged.DamagedFiles);
        Assert.Equal(["Data/b.dat"], damaged.MissingFiles);

        // Installing the same package again serves as the repair.
        await setup.Installer.InstallAsync(game);

        Assert.True((await GameIntegrityService.VerifyAsync(setup.GameFolder, "aurora", null, default)).IsValid);
        Assert.Equal("partida", File.ReadAllText(Path.Combine(setup.GameFolder, "Saves", "slot.sav")));

        // Without an inventory, verification reports that one is needed.
        File.Delete(Path.Combine(setup.GameFolder, GameIntegrityService.InventoryName));
        Assert.True((await GameIntegrityService.VerifyAsync(setup.GameFolder, "aurora", null, default)).NeedsInventory);
    }

    [Fact]
    public async Task ARefusedInstallLeavesNothingBehind()
    {
        using var setup = await Setup.SignedIn();
        var wrongHash = setup.Publish(1, "1.0", ("Aurora.exe", "v1"));
        // A hash of one zero byte cannot match the package.
        wrongHash.Sha256 = Setup.Sha256([0]);
        await Assert.ThrowsAsync<HashMismatchException>(() => setup.Installer.InstallAsync(wrongHash));
        // An entry that climbs out of the game folder is refused, and nothing is written outside
        // it.
        await Assert.ThrowsAsync<InvalidDataException>(() => setup.Installer.InstallAsync(setup.Publish(2, "1.0", ("Aurora.exe", "v1"), ("../fuera.txt", "x"))));
        Assert.Empty(Directory.GetFiles(setup.Root, "fuera.txt", SearchOption.AllDirectories));
        // A package without Aurora.exe is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => setup.Installer.InstallAsync(setup.Publish(3, "1.0", ("Otro.exe", "v1"))));
        var noDownload = setup.Publish(4, "1.0", ("Aurora.exe", "v1"));
        noDownload.DownloadAvailable = false;
        await Assert.ThrowsAsync<InvalidDataException>(() => setup.Installer.InstallAsync(noDownload));
        var nested = setup.Publish(5, "1.0", ("Aurora.exe", "v1"));
        // An id that contains a path separator is refused.
        nested.Id = "juegos/aurora";
        await Assert.ThrowsAsync<InvalidDataException>(() => setup.Installer.InstallAsync(nested));
        // While the library lock is held, a second install fails with IOException. The lock is
        // released when the using block ends.
        using (LibraryStorage.AcquireLock(setup.Library.RootPath))
            await Assert.ThrowsAsync<IOException>(() => setup.Installer.InstallAsync(setup.Publish(6, "1.0", ("Aurora.exe", "v1"))));
        await setup.Account.LogoutAsync();
        // Once signed out, the install fails as an authorization failure.
        var signedOut = await Assert.ThrowsAsync<AccountException>(() => setup.Installer.InstallAsync(setup.Publish(7, "1.0", ("Aurora.exe", "v1"))));
        Assert.True(signedOut.AuthorizationFailure);

        // None of the refusals above left behind a game folder, a library entry or work files.
        Assert.False(Directory.Exists(setup.GameFolder));
        Assert.Empty(setup.Library.KnownGames);
        Assert.Empty(setup.WorkFiles());
    }

    [Fact]
    public async Task ACancelledInstallStopsAndCleansUp()
    {
        using var setup = await Setup.SignedIn();
        using var cancellation = new CancellationTokenSource();
        // The single file has 500,000 characters, so the download reports progress, and the first
        // report triggers cancellation.
        var game = setup.Publish(1, "1.0", ("Aurora.exe", new string('x', 500_000)));

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => setup.Installer.InstallAsync(game,
            new CancelOnReport(cancellation), cancellation.Token));

        Assert.False(Directory.Exists(setup.GameFolder));
        Assert.Empty(setup.WorkFiles());
    }

    /// <summary>
    /// Cancels the token on the first progress report, so the install is cancelled while the
    /// download is running.
    /// </summary>
    private sealed class CancelOnReport(CancellationTokenSource cancellation) : IProgress<DownloadProgressInfo>
    {
        public void Report(DownloadProgressInfo value) => cancellation.Cancel();
    }
}
