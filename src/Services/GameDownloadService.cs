using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Talmerel.Exceptions;
using Talmerel.Models;

namespace Talmerel.Services;

/// <summary>Installs a game's package; a first install, an update and a repair take the same way.</summary>
public class GameDownloadService
{
    private readonly GameLibraryService _library;
    private readonly DownloadService _downloads;
    private readonly HashService _hashes;

    public GameDownloadService(GameLibraryService library,DownloadService downloads,HashService hashes)
    {
        _library=library;
        _downloads=downloads;
        _hashes=hashes;
    }

    public async Task InstallAsync(
        GameManifest game,
        IProgress<DownloadProgressInfo>? progress=null,
        CancellationToken cancellationToken=default)
    {
        if(!game.HasDownload) throw new InvalidDataException("Este juego no tiene una descarga disponible.");
        // The game's folder is the library root joined with its Id, so the Id must be one plain
        // folder name that RefreshKnownGames does not skip.
        if(GameIntegrityService.ValidatePath(game.Id).Contains('/')||game.Id.StartsWith('.'))
            throw new InvalidDataException("Identificador de juego no válido: "+game.Id);
        if(!_library.IsAvailable) throw new DriveNotFoundException("La biblioteca no está disponible. Reconecta su unidad y reinténtalo.");
        var root=_library.RootPath;
        // Held for the whole install, so a library move or a second install fails fast.
        using var libraryLock=LibraryStorage.AcquireLock(root);
        // The same folders GameLibraryService.MoveAsync checks for pending installs.
        var work=_library.IsCustom?Path.Combine(root,".talmerel-work"):Path.GetDirectoryName(_library.DefaultPath)!;
        var run=Guid.NewGuid().ToString("N");
        var package=Path.Combine(work,"Temp",run+".zip");
        var stage=Path.Combine(work,"Staging",run);
        var aside=Path.Combine(work,"Backup",run);
        var target=Path.Combine(root,game.Id);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(package)!);
            Directory.CreateDirectory(stage);
            Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
            LibraryStorage.EnsureSpace(package,game.BuildSize);
            await _downloads.DownloadFileAsync(game.Download,package,progress,cancellationToken);
            if(!await _hashes.VerifySha256Async(package,game.Sha256,cancellationToken))
                throw new HashMismatchException("El paquete descargado no coincide con su SHA-256. No se ha instalado nada.");
            using(var zip=ZipFile.OpenRead(package))
            {
                LibraryStorage.EnsureSpace(stage,zip.Entries.Sum(entry=>entry.Length));
                foreach(var entry in zip.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Resolve refuses any entry that would land outside staging.
                    var folder=entry.FullName.EndsWith('/')||entry.FullName.EndsWith('\\');
                    var path=GameIntegrityService.Resolve(stage,folder?entry.FullName.TrimEnd('/','\\'):entry.FullName);
                    Directory.CreateDirectory(folder?path:Path.GetDirectoryName(path)!);
                    if(folder) continue;
                    await using var input=entry.Open();
                    await using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true);
                    await input.CopyToAsync(output,cancellationToken);
                }
            }
            if(!File.Exists(GameIntegrityService.Resolve(stage,game.Executable)))
                throw new InvalidDataException("El paquete no contiene el ejecutable del juego: "+game.Executable);
            var inventory=await GameIntegrityService.CreateAsync(stage,game,cancellationToken);
            if(Directory.Exists(target))
            {
                GameIntegrityService.EnsureGameStopped(target);
                InstallationInventory? previous;
                try { previous=GameIntegrityService.Read(target,game.Id); }
                catch(InvalidDataException) { previous=null; }
                await GameIntegrityService.PreserveAsync(target,stage,inventory,previous,cancellationToken);
            }
            File.WriteAllText(Path.Combine(stage,"version.json"),JsonSerializer.Serialize(new LocalGameVersion{Version=game.Version}));
            GameIntegrityService.Write(stage,inventory);
            cancellationToken.ThrowIfCancellationRequested();
            // The old install stays aside until the new one stands, and is put back if it cannot.
            var replacing=Directory.Exists(target);
            if(replacing) Directory.Move(target,aside);
            try { Directory.Move(stage,target); }
            catch { if(replacing) Directory.Move(aside,target); throw; }
        }
        finally
        {
            // No file is left in the work folders; an old install whose restore failed is the only
            // copy of the game, so it stays.
            try
            {
                if(File.Exists(package)) File.Delete(package);
                if(Directory.Exists(stage)) Directory.Delete(stage,true);
                if(Directory.Exists(aside)&&Directory.Exists(target)) Directory.Delete(aside,true);
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
        }
        _library.RefreshKnownGames();
    }
}
