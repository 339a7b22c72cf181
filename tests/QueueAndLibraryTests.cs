/*
 * Covers four behaviours. DownloadQueue must keep queue order and entry-state rules through a run,
 * a failure, a retry and a stop. GameLibraryService must read each game folder's version.json into
 * KnownGames and the saved settings. SettingsService.SaveLibrary must persist settings and report
 * whether the library path changes. MoveAsync must refuse a move before touching anything.
 */
using Talmerel.Models;
using Talmerel.Services;
using Xunit;

namespace Talmerel.Tests;

public class QueueAndLibraryTests
{
    [Fact]
    public async Task TheQueueRunsInOrderAndKeepsItsRules()
    {
        var queue = new DownloadQueue();
        GameManifest a = new() { Id = "a" }, b = new() { Id = "b" }, c = new() { Id = "c" };
        Assert.True(queue.Add(a));
        // A second manifest whose Id is already queued is refused, even though it is a different
        // object.
        Assert.False(queue.Add(new GameManifest { Id = "a" }));
        Assert.True(queue.Add(b));
        Assert.True(queue.Add(c));
        // Entries[2] is c, still pending, so it can be removed before the run starts.
        Assert.True(queue.Remove(queue.Entries[2]));
        var ran = new List<string>();

        await queue.RunAsync(game =>
        {
            ran.Add(game.Id);
            // b throws instead of returning a result; the queue records that entry as Failed
            // rather than letting the exception escape RunAsync.
            return game.Id == "b" ? throw new IOException("disco lleno") : Task.FromResult(new QueueResult(QueueState.Completed, "ok"));
        });

        Assert.Equal(["a", "b"], ran);
        Assert.Equal([QueueState.Completed, QueueState.Failed], queue.Entries.Select(e => e.State));
        Assert.Equal(("ERROR", "disco lleno"), (queue.Entries[1].Label, queue.Entries[1].Message));
        Assert.False(queue.IsRunning);
        // Once entry a has completed, it can be neither removed nor retried.
        Assert.False(queue.Remove(queue.Entries[0]));
        Assert.False(queue.Retry(queue.Entries[0], a));
        // A finished game can be queued again; a failed one is retried in its place.
        Assert.True(queue.Retry(queue.Entries[1], b));
        Assert.Equal(["a", "b"], queue.Entries.Select(e => e.Game.Id));
        // a is accepted again because its earlier entry has finished, giving three entries: a, the
        // retried b and the new a.
        Assert.True(queue.Add(a));

        queue.Stop();

        // Stop cancels both pending entries after the completed one.
        Assert.All(queue.Entries.Skip(1), e => Assert.Equal(QueueState.Cancelled, e.State));
        // After Stop, Add refuses new games, and RunAsync never calls the runner, which would
        // throw.
        Assert.False(queue.Add(c));
        await queue.RunAsync(_ => throw new InvalidOperationException("no debe ejecutarse"));
    }

    [Fact]
    public void RefreshKnownGamesReadsEachGamesVersionFile()
    {
        using var setup = new Setup();
        void Game(string folder, string? json)
        {
            Directory.CreateDirectory(Path.Combine(setup.Library.RootPath, folder));
            if (json is not null) File.WriteAllText(Path.Combine(setup.Library.RootPath, folder, "version.json"), json);
        }
        // The key here is lowercase while the next folder uses "Version", and aurora is still read
        // as 1.2, so the key is matched without regard to case.
        Game("aurora", "{\"version\": \"1.2\"}");
        // A folder whose name starts with a dot is skipped even though its version file is
        // readable.
        Game(".talmerel-work", "{\"Version\": \"9\"}");
        // Broken JSON, a blank version and a missing file each leave the folder out rather than
        // throwing.
        Game("roto", "{no es json");
        Game("vacio", "{\"Version\": \" \"}");
        Game("sin-version", null);

        setup.Library.RefreshKnownGames();

        Assert.Equal(["aurora"], setup.Library.KnownGames.Keys);
        // A new SettingsService over the same root sees the version, so the refresh also writes it
        // to the settings file.
        Assert.Equal("1.2", new SettingsService(setup.Root).Settings.InstalledGameVersions["aurora"]);
    }

    [Fact]
    public void SaveLibrarySavesTheSettingsAndTellsWhetherTheLibraryChanges()
    {
        using var setup = new Setup();
        setup.Settings.Settings.UpdateCheckIntervalMinutes = 60;

        // A blank path is refused, yet the interval of 60 set in memory is on disk afterwards, so
        // SaveLibrary saves the settings even when it returns false.
        Assert.False(setup.Settings.SaveLibrary(" "));
        Assert.Equal(60, new SettingsService(setup.Root).Settings.UpdateCheckIntervalMinutes);
        // The current root with a trailing separator counts as the same library.
        Assert.False(setup.Settings.SaveLibrary(setup.Library.RootPath + Path.DirectorySeparatorChar));
        Assert.True(setup.Settings.SaveLibrary(Path.Combine(setup.Root, "Otra")));

        setup.Settings.Settings.GameLibraryPath = Path.Combine(setup.Root, "Otra");
        // With GameLibraryPath already set to Otra, saving Otra again is no change, while
        // switching back to the default path is one.
        Assert.False(setup.Settings.SaveLibrary(Path.Combine(setup.Root, "Otra")));
        Assert.True(setup.Settings.SaveLibrary(setup.Library.DefaultPath));
    }

    [Fact]
    public async Task MoveRefusesTheSameFolderAndAPathOffALocalDrive()
    {
        using var setup = new Setup();

        var same = await setup.Library.MoveAsync(setup.Library.RootPath);
        // A target equal to the current root returns this message with OriginalRetained false
        // instead of throwing.
        Assert.False(same.OriginalRetained);
        Assert.Equal("La ubicación de la biblioteca no ha cambiado.", same.Message);

        // This machine has no drive letters, so every other path is refused here.
        var refused = await Assert.ThrowsAsync<IOException>(() => setup.Library.MoveAsync(Path.Combine(setup.Root, "Nueva")));
        Assert.Contains("unidad local", refused.Message);
        // The refused move leaves GameLibraryPath at its empty value.
        Assert.Equal("", setup.Settings.Settings.GameLibraryPath);
    }
}
