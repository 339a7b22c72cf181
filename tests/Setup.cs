using System.IO.Compression;
using System.Security.Cryptography;
using Talmerel.Models;
using Talmerel.Services;
using Talmerel.Stubs;

namespace Talmerel.Tests;

/// <summary>
/// The services joined as the main window joins them, over the API stand-in and a data folder of
/// their own.
/// </summary>
public sealed class Setup : IDisposable
{
    public const string Password = "contraseña-de-prueba";
    public string Root { get; } = Directory.CreateTempSubdirectory("talmerel-").FullName;
    public PrivateApiStandIn Server { get; } = new();
    public AccountService Account { get; }
    public SettingsService Settings { get; }
    public GameLibraryService Library { get; }
    public DownloadService Downloads { get; }
    public GameDownloadService Installer { get; }

    public Setup()
    {
        Server.AddUser("ana", Password, displayName: "Ana");
        Settings = new SettingsService(Root);
        Account = new AccountService(Root, Server);
        Library = new GameLibraryService(Settings, Root);
        Downloads = new DownloadService(Account, Server);
        Installer = new GameDownloadService(Library, Downloads, new HashService());
    }

    /// <summary>Signed in with remember off, so nothing is written to session.dat.</summary>
    public static async Task<Setup> SignedIn()
    {
        var setup = new Setup();
        await setup.Account.LoginAsync("ana", Password, false);
        return setup;
    }

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return memory.ToArray();
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    public GameManifest Publish(long release, string version, params (string Name, string Text)[] entries)
    {
        var package = Zip(entries);
        return new GameManifest
        {
            Id = "aurora", Name = "Aurora", Version = version, Executable = "Aurora.exe",
            Download = Server.AddPackage(release, package), Sha256 = Sha256(package)
        };
    }

    public string GameFolder => Path.Combine(Library.RootPath, "aurora");

    /// <summary>Files left where pending installs of the default library live.</summary>
    public string[] WorkFiles() => new[] { "Temp", "Staging", "Backup" }
        .Select(name => Path.Combine(Root, name)).Where(Directory.Exists)
        .SelectMany(folder => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)).ToArray();

    public void Dispose()
    {
        Account.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>Keeps every report in order as it is made, unlike Progress, which posts them.</summary>
public sealed class Recorder<T> : IProgress<T>
{
    public List<T> Reports { get; } = new();
    public void Report(T value) { lock (Reports) Reports.Add(value); }
}
