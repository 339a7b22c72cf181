/*
 * Manages where installed games live: it resolves the library folder from settings or a default
 * under the data root, records which install folders hold a version.json with a version, and moves
 * the whole library to a new empty folder. A move takes per-library locks on source and target. It
 * then checks that the target is on a local drive, is not nested with the library, data root or
 * install folder, contains no reparse points, is empty, that no game runs from the library and
 * that no pending work files exist. Next it copies every file into a hidden staging folder beside
 * the target, hashing both sides. Only after the source and the staged copy re-verify against
 * those hashes is the staging folder renamed into place and the new path saved; the old library is
 * deleted afterwards, and the finally block removes the copy if saving never happened. Known
 * versions and the library path both sit in the shared settings object and are persisted with its
 * Save.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Talmerel.Models;

namespace Talmerel.Services;

/// <summary>Owns the configurable library and its native filesystem identity.</summary>
public class GameLibraryService
{
    private readonly SettingsService _settings;
    private readonly string _dataRoot;

    /// <summary>
    /// Used whenever the settings hold no library path.
    /// </summary>
    public string DefaultPath => Path.Combine(_dataRoot, "Games");
    /// <summary>
    /// A blank or whitespace setting falls back to DefaultPath; otherwise the stored path is made
    /// absolute, so a relative setting resolves against the current working directory.
    /// </summary>
    public string RootPath =>
        string.IsNullOrWhiteSpace(_settings.Settings.GameLibraryPath)
            ? DefaultPath
            : Path.GetFullPath(_settings.Settings.GameLibraryPath);
    /// <summary>
    /// The comparison ignores case, so a stored path that differs from the default only in letter
    /// case does not count as custom.
    /// </summary>
    public bool IsCustom => !RootPath.Equals(DefaultPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>Known installed versions keyed by install folder name.</summary>
    public IReadOnlyDictionary<string,string> KnownGames => _settings.Settings.InstalledGameVersions;

    /// <summary>True when the library folder exists and can be enumerated.</summary>
    public bool IsAvailable
    {
        get
        {
            try
            {
                if(!Directory.Exists(RootPath)) return false;
                // Opening an enumerator and advancing it forces a real directory read, so a folder
                // that exists but cannot be listed yields false instead of throwing. The MoveNext
                // result is ignored because an empty folder still counts as available.
                using var entries=Directory.EnumerateFileSystemEntries(RootPath).GetEnumerator();
                entries.MoveNext();
                return true;
            }
            catch(IOException) { return false; }
            catch(UnauthorizedAccessException) { return false; }
        }
    }

    public GameLibraryService(SettingsService settings, string? dataRoot = null)
    {
        _settings=settings;
        // Without an explicit data root, the folder under local application data is used, and
        // DefaultPath hangs off it.
        _dataRoot=dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelveZo","Talmerel");
        // Rebuilds the dictionary with a case-insensitive comparer, copying any existing entries
        // or starting empty when null, so folder-name lookups ignore case.
        _settings.Settings.InstalledGameVersions=new Dictionary<string,string>(
            _settings.Settings.InstalledGameVersions ?? new Dictionary<string,string>(),
            StringComparer.OrdinalIgnoreCase);
        // Ensure Games folder exists
        if(string.IsNullOrWhiteSpace(settings.Settings.GameLibraryPath)) Directory.CreateDirectory(DefaultPath);
    }

    /// <summary>Scan game folders for version.json and update the known games dictionary.</summary>
    public void RefreshKnownGames()
    {
        // An unavailable library leaves the recorded versions untouched instead of clearing them.
        if(!IsAvailable) return;
        // A fresh dictionary replaces the old one, so folders that vanished or lost their version
        // file drop out. Only the top-level folders are scanned.
        var versions=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var dir in Directory.GetDirectories(RootPath))
        {
            // Dot-prefixed folders, such as .talmerel-work and move staging folders, are not
            // games.
            if(Path.GetFileName(dir).StartsWith('.')) continue;
            var versionFile=Path.Combine(dir,"version.json");
            if(!File.Exists(versionFile)) continue;
            try
            {
                var json=File.ReadAllText(versionFile);
                // Property names match case-insensitively. Invalid JSON is swallowed below, but IO
                // errors propagate.
                var info=JsonSerializer.Deserialize<LocalGameVersion>(json,new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
                // For example, folder "Alpha" with {"version":"1.2"} is stored as Alpha → 1.2. A
                // null result or a blank version is ignored.
                if(!string.IsNullOrWhiteSpace(info?.Version))
                    versions[Path.GetFileName(dir)]=info.Version!;
            }
            catch(JsonException) { }
        }
        // If Save throws, the previous dictionary is restored so the in-memory settings match what
        // was last persisted, and the exception is rethrown.
        var previous=_settings.Settings.InstalledGameVersions;
        _settings.Settings.InstalledGameVersions=versions;
        try { _settings.Save(); }
        catch { _settings.Settings.InstalledGameVersions=previous; throw; }
    }

    /// <summary>Move the complete library to a different folder with copy, verification, and rollback safety.</summary>
    public Task<LibraryMoveResult> MoveAsync(
        string destination,
        IProgress<string>? progress=null,
        CancellationToken cancellationToken=default,
        Action? committing=null)
        => Task.Run(async()=>
        {
            // Both paths are made absolute with trailing separators trimmed, so "D:\Games\" and
            // "D:\Games" compare equal. An unchanged location returns a result with the flag false
            // and does no work.
            var source=Path.TrimEndingDirectorySeparator(Path.GetFullPath(RootPath));
            var target=Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
            if(source.Equals(target,StringComparison.OrdinalIgnoreCase))
                return new LibraryMoveResult(false,"La ubicación de la biblioteca no ha cambiado.");
            // The locks live until the task body ends; if another operation holds either library,
            // AcquireLock throws before anything is touched.
            using var sourceLock=LibraryStorage.AcquireLock(source);
            using var targetLock=LibraryStorage.AcquireLock(target);
            // The root must look like "D:\" (three characters with a colon), which excludes UNC
            // roots such as "\\server\share". A target equal to the drive root itself is also
            // rejected.
            var drive=Path.GetPathRoot(target);
            if(drive is null||drive.Length!=3||drive[1]!=':'||
               target.Equals(Path.TrimEndingDirectorySeparator(drive),StringComparison.OrdinalIgnoreCase))
                throw new IOException("Elige una carpeta en una unidad local, no la raíz de la unidad ni una ubicación de red.");
            // Copying into its own subtree or out of a subtree would recurse, so nesting with the
            // source in either direction is refused, as are the data root, anything under it, and
            // any nesting with the application folder.
            if(LibraryStorage.IsWithin(source,target)||LibraryStorage.IsWithin(target,source)||
               target.Equals(_dataRoot,StringComparison.OrdinalIgnoreCase)||LibraryStorage.IsWithin(target,_dataRoot)||
               LibraryStorage.IsWithin(AppContext.BaseDirectory,target)||LibraryStorage.IsWithin(target,AppContext.BaseDirectory))
                throw new IOException("Elige una carpeta fuera de la biblioteca actual y de la instalación de Talmerel.");
            if(!IsAvailable) throw new DriveNotFoundException("La biblioteca actual no está disponible. Reconecta su unidad antes de trasladarla.");
            // RejectLinks also walks every existing ancestor, so a linked parent folder is refused
            // too.
            LibraryStorage.RejectLinks(source);
            LibraryStorage.RejectLinks(target);
            // The target may exist only as an empty directory; a file at that path or any entry
            // inside it aborts the move.
            if(File.Exists(target)||Directory.Exists(target)&&Directory.EnumerateFileSystemEntries(target).Any())
                throw new IOException("La carpeta de destino debe estar vacía. No se sobrescribirán archivos existentes.");
            // The first of three process checks: before copying, before committing, and again
            // before deleting the source.
            EnsureNoRunningGames(source);
            // A custom library keeps its in-progress work in .talmerel-work inside itself, which
            // the enumerators skip; the default library uses Temp, Staging and Backup under the
            // data root. Any file in these folders means an unfinished install, while empty
            // folders are allowed.
            var ownWorkRoots=IsCustom
                ? new[]{Path.Combine(source,".talmerel-work")}
                : new[]{Path.Combine(_dataRoot,"Temp"),Path.Combine(_dataRoot,"Staging"),Path.Combine(_dataRoot,"Backup")};
            foreach(var work in ownWorkRoots)
            {
                LibraryStorage.RejectLinks(work);
                if(Directory.Exists(work)&&EnumerateFiles(work).Any())
                    throw new IOException("Termina o recupera la instalación pendiente antes de trasladar la biblioteca.");
            }
            // Updates the known versions from the current library before copying; this also saves
            // settings.
            RefreshKnownGames();
            var files=EnumerateFiles(source).ToArray();
            long total=0;
            // The checked addition throws OverflowException instead of wrapping to a negative
            // total.
            foreach(var file in files) total=checked(total+new FileInfo(file).Length);
            // The target drive must have the total plus the 64 MiB safety margin free.
            LibraryStorage.EnsureSpace(target,total);
            // This is never null because the target cannot be a drive root after the earlier
            // check.
            var parent=Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(parent);
            LibraryStorage.EnsureWritable(parent);
            // The staging folder is a sibling of the target on the same volume, so the later
            // Directory.Move is a rename. Its dot prefix makes RefreshKnownGames skip it.
            var stage=Path.Combine(parent,".talmerel-move-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            // activated means the staging folder now sits at the target path; saved means the new
            // path was persisted. The finally block uses both to decide what to delete.
            bool activated=false,saved=false;
            var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The tree is created first so that empty folders are carried over; the file loop
                // below creates only folders that contain files.
                foreach(var dir in EnumerateDirectories(source))
                    Directory.CreateDirectory(Path.Combine(stage,Path.GetRelativePath(source,dir)));
                int done=0;
                foreach(var original in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relative=Path.GetRelativePath(source,original);
                    var copy=Path.Combine(stage,relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    progress?.Report($"Copiando y verificando archivos ({++done}/{files.Length})…");
                    // The source stays open with read-only sharing during the copy, so other
                    // processes cannot write to it. CreateNew fails rather than overwrite anything
                    // in the staging folder.
                    await using var input=new FileStream(original,FileMode.Open,FileAccess.Read,FileShare.Read,81920,true);
                    await using (var output=new FileStream(copy,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))
                        await input.CopyToAsync(output,cancellationToken);
                    // The same source stream is rewound and hashed, and the result is compared
                    // with a separate read of the written copy.
                    input.Position=0;
                    var hash=Convert.ToHexString(await SHA256.HashDataAsync(input,cancellationToken));
                    if(hash!=await HashAsync(copy,cancellationToken)) throw new IOException("No se ha podido verificar el archivo copiado.");
                    // The relative path is the key, case-insensitive, and is later used to verify
                    // both trees.
                    hashes.Add(relative,hash);
                }
                progress?.Report("Comprobando la biblioteca original…");
                // Re-enumerating both trees catches files that were added, removed or changed in
                // the source, or that differ in the copy, since the hashes were taken.
                await VerifySourceAsync(source,hashes,cancellationToken);
                await VerifySourceAsync(stage,hashes,cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                EnsureNoRunningGames(source);
                // The caller's hook runs after all checks and before the first irreversible step.
                committing?.Invoke();
                progress?.Report("Guardando la nueva ubicación de la biblioteca…");
                // Directory.Move needs the destination to be absent; the non-recursive delete
                // fails if anything appeared in the target since the emptiness check.
                if(Directory.Exists(target)) Directory.Delete(target,false);
                Directory.Move(stage,target);
                activated=true;
                var previous=_settings.Settings.GameLibraryPath;
                _settings.Settings.GameLibraryPath=target;
                // saved becomes true only after Save succeeds. On failure the old path is restored
                // in memory and the finally block deletes the moved copy.
                try { _settings.Save(); saved=true; }
                catch { _settings.Settings.GameLibraryPath=previous; throw; }
                // Cleaning up the source is best effort, and cancellation is no longer honoured. A
                // running game, a changed file or a failed delete returns the flag true with the
                // old folder's path, while the new library stays active.
                try
                {
                    EnsureNoRunningGames(source);
                    await VerifySourceAsync(source,hashes,CancellationToken.None);
                    Directory.Delete(source,true);
                    return new LibraryMoveResult(false,"Biblioteca trasladada y verificada correctamente.");
                }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
                {
                    return new LibraryMoveResult(true,"La nueva biblioteca está lista. Quedan algunos archivos en la carpeta original: "+source);
                }
            }
            finally
            {
                // Until the new path is saved the source is untouched, so rollback deletes the
                // target if the rename happened or the staging folder otherwise. Deletion errors
                // are swallowed so the original exception surfaces.
                if(!saved)
                {
                    var rollback=activated?target:stage;
                    try { if(Directory.Exists(rollback)) Directory.Delete(rollback,true); }
                    catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { }
                }
            }
        },cancellationToken);

    /// <summary>
    /// Every visited file and folder is checked for reparse points; .talmerel-work folders are
    /// skipped at any depth.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string root)
    {
        // Files at each level come before recursion. The name comparison for .talmerel-work is
        // exact and case-sensitive.
        foreach(var file in Directory.GetFiles(root)) { LibraryStorage.RejectLinks(file); yield return file; }
        foreach(var dir in Directory.GetDirectories(root))
        {
            LibraryStorage.RejectLinks(dir);
            if(Path.GetFileName(dir)==".talmerel-work") continue;
            foreach(var file in EnumerateFiles(dir)) yield return file;
        }
    }

    /// <summary>
    /// Yields every subdirectory below root in pre-order, parents before children, not root itself.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectories(string root)
    {
        foreach(var directory in Directory.GetDirectories(root))
        {
            LibraryStorage.RejectLinks(directory);
            if(Path.GetFileName(directory)==".talmerel-work") continue;
            yield return directory;
            foreach(var child in EnumerateDirectories(directory)) yield return child;
        }
    }

    /// <summary>
    /// For example, 10 expected hashes against 11 files found fails on the count; the same count
    /// with one renamed file fails the lookup.
    /// </summary>
    private static async Task VerifySourceAsync(
        string source,Dictionary<string,string> expected,CancellationToken token)
    {
        var actual=EnumerateFiles(source).ToArray();
        if(actual.Length!=expected.Count) throw new IOException("La biblioteca ha cambiado durante el traslado. Cierra los juegos y reinténtalo.");
        foreach(var file in actual)
            if(!expected.TryGetValue(Path.GetRelativePath(source,file),out var hash)||hash!=await HashAsync(file,token))
                throw new IOException("La biblioteca ha cambiado durante el traslado. Se ha conservado la original.");
    }

    /// <summary>
    /// Uppercase hex, matching the Convert.ToHexString values recorded in MoveAsync.
    /// </summary>
    private static async Task<string> HashAsync(string file,CancellationToken token)
    {
        await using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,81920,true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream,token));
    }

    /// <summary>
    /// Processes whose main module cannot be read are skipped, so they never block the move. Each
    /// Process object is disposed, and an executable counts only if it lies strictly inside source.
    /// </summary>
    private static void EnsureNoRunningGames(string source)
    {
        foreach(var process in Process.GetProcesses())
        {
            using(process)
            {
                string? path;
                try { path=process.MainModule?.FileName; }
                catch(Exception ex) when(ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { continue; }
                if(path is not null&&LibraryStorage.IsWithin(source,path))
                    throw new IOException("Cierra todos los juegos de la biblioteca antes de trasladarla.");
            }
        }
    }
}
