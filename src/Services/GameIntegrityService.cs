/*
 * Builds, saves and checks a per-installation inventory of relative file paths, sizes and SHA-256
 * hashes, and copies user files from one installation folder to another. CreateAsync walks the
 * installed tree with Files and HashAsync, Write stores the result as JSON in the installation
 * root, and Read loads it back, rejecting any inventory whose schema, game id, hashes, paths or
 * executable entry fail its checks. VerifyAsync compares the files on disk with that inventory,
 * skipping preserved user paths, and also checks version.json. PreserveAsync copies files that the
 * inventory does not own, or that match a preserve rule, into a new installation. Relative paths
 * go through ValidatePath, and Resolve keeps the resulting full paths inside the root.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Talmerel.Models;

namespace Talmerel.Services;

public static class GameIntegrityService
{
    public const string InventoryName = ".talmerel-integrity.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Rules ending in "/" match a whole folder by prefix, and the others match one file exactly;
    /// GetPreservePaths merges them with the manifest's own list.
    /// </summary>
    private static readonly string[] DefaultPreserve = ["Saves/", "SaveGames/", "Saved/", "UserData/", "settings.ini", "config.ini"];

    public static string ValidatePath(string path, bool directoryAllowed = false)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("La ruta de un archivo del juego no puede estar vacía.");
        // The returned value is the normalised form, so callers store and compare paths with
        // forward slashes only.
        var item = path.Replace('\\', '/');
        // With directoryAllowed, "Saves/" becomes "Saves" before the segment checks, because a
        // trailing slash would otherwise leave an empty last segment.
        if (directoryAllowed) item = item.TrimEnd('/');
        // Rejects rooted paths, empty segments such as "a//b", "." and "..", segments ending in a
        // dot or space (Windows drops these, so "a." and "a" would name the same file), and
        // invalid file-name characters.
        if (Path.IsPathRooted(item) || item.Split('/').Any(p => p is ""or"."or".."
            || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("Ruta de archivo del juego no válida: " + path);
        return item;
    }

    public static string Resolve(string root, string relative)
    {
        // GetFullPath collapses the combined path, and IsWithin then checks the result against the
        // root, so no resolved path can point outside it.
        var path = Path.GetFullPath(Path.Combine(root, ValidatePath(relative)));
        if (!LibraryStorage.IsWithin(root, path)) throw new InvalidDataException("El archivo del juego está fuera de su instalación.");
        LibraryStorage.RejectLinks(path);
        return path;
    }

    public static List<string> GetPreservePaths(GameManifest game)
    {
        if (game.PreservePaths is null) throw new InvalidDataException("El campo preservePaths debe ser una lista.");
        // ValidatePath removes the trailing slash, so it is added back when the original had one;
        // for example "Mods\\" becomes the folder rule "Mods/", and "config.ini" stays a file
        // rule.
        var paths = DefaultPreserve.Concat(game.PreservePaths)
            .Select(p => ValidatePath(p, true) + (p.EndsWith('/') || p.EndsWith('\\') ? "/" : ""))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Read rejects an inventory whose executable is preserved, so this check stops such an
        // inventory from being created in the first place.
        if (IsPreserved(game.Executable, paths)) throw new InvalidDataException("El ejecutable del juego no puede ser un archivo de usuario protegido.");
        return paths;
    }

    /// <summary>
    /// Only the path is normalised, not the rules, so rules must already use forward slashes. For
    /// example, "Saves/" matches "saves\\slot1.dat" but not "Saves2/a.dat".
    /// </summary>
    public static bool IsPreserved(string path, IEnumerable<string> rules) => rules.Any(rule => rule.EndsWith('/')
        ? path.Replace('\\', '/').StartsWith(rule, StringComparison.OrdinalIgnoreCase)
        : path.Replace('\\', '/').Equals(rule, StringComparison.OrdinalIgnoreCase));

    public static InstallationInventory? Read(string root, string id)
    {
        var path = Resolve(root, InventoryName);
        // A missing inventory returns null. Every other problem throws InvalidDataException,
        // including JSON that cannot be parsed, which is wrapped below.
        if (!File.Exists(path)) return null;
        try
        {
            var inventory = JsonSerializer.Deserialize<InstallationInventory>(File.ReadAllText(path));
            // Schema must be exactly 1, and the game id is compared case-sensitively.
            if (inventory is null || inventory.Schema != 1 || inventory.GameId != id || string.IsNullOrWhiteSpace(inventory.Version)
                || !ValidHash(inventory.PackageSha256) || inventory.Files is null || inventory.PreservePaths is null)
                throw new InvalidDataException("El inventario de la instalación no es válido.");
            ValidatePath(inventory.Executable);
            foreach (var item in inventory.PreservePaths) ValidatePath(item, true);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each entry must have a non-negative size and a valid hash, must not be a root
            // metadata file, and must have a path that is unique without regard to case.
            foreach (var file in inventory.Files)
                if (file is null || file.Size < 0 || !ValidHash(file.Sha256) || !seen.Add(ValidatePath(file.Path)) || IsMetadata(file.Path))
                    throw new InvalidDataException("El inventario de archivos de la instalación no es válido.");
            // The executable must be one of the listed files and must not fall under a preserve
            // rule.
            if (!seen.Contains(inventory.Executable) || IsPreserved(inventory.Executable, inventory.PreservePaths))
                throw new InvalidDataException("El inventario no incluye el ejecutable del juego.");
            return inventory;
        }
        catch (JsonException exc) { throw new InvalidDataException("No se puede leer el inventario de la instalación. Repara el juego para reconstruirlo.", exc); }
    }

    /// <summary>
    /// A null hash fails, because null?.Length is not 64. Hex digits of either case are accepted.
    /// </summary>
    public static bool ValidHash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// The comparison is exact, so only the root copies count; "sub/version.json" is an ordinary
    /// file.
    /// </summary>
    public static bool IsMetadata(string path) => path.Equals(InventoryName, StringComparison.OrdinalIgnoreCase) || path.Equals("version.json", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This is a lazy recursive iterator, so nothing is checked until it is enumerated. It yields
    /// full file paths and calls RejectLinks on every entry before descending into it.
    /// </summary>
    public static IEnumerable<string> Files(string root)
    {
        LibraryStorage.RejectLinks(root);
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            LibraryStorage.RejectLinks(entry);
            if (Directory.Exists(entry)) foreach (var child in Files(entry)) yield return child;
            else yield return entry;
        }
    }

    public static async Task<InstallationInventory> CreateAsync(string root, GameManifest game, CancellationToken token)
    {
        // GetPreservePaths throws if the manifest's executable is preserved. This method does not
        // check that the executable is present, but Read will reject the inventory later if it is
        // not.
        var inventory = new InstallationInventory { GameId = game.Id, Version = game.Version, Executable = ValidatePath(game.Executable), PackageSha256 = game.Sha256, PreservePaths = GetPreservePaths(game) };
        foreach (var file in Files(root))
        {
            token.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // A root-level file with either metadata name in the installed package aborts the
            // whole inventory.
            if (IsMetadata(relative)) throw new InvalidDataException("El paquete contiene datos reservados de Talmerel: " + relative);
            inventory.Files.Add(new() { Path = relative, Size = new FileInfo(file).Length, Sha256 = await HashAsync(file, token) });
        }
        return inventory;
    }

    public static async Task<string> HashAsync(string file, CancellationToken token)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        // ToHexString produces uppercase hex, so every hash comparison in this class ignores case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// Any existing inventory file is overwritten.
    /// </summary>
    public static void Write(string root, InstallationInventory inventory) => File.WriteAllText(Resolve(root, InventoryName), JsonSerializer.Serialize(inventory, JsonOptions));

    public static async Task<GameVerificationResult> VerifyAsync(
        string root,
        string id,
        IProgress<VerificationProgress>? progress,
        CancellationToken token
    )
    {
        token.ThrowIfCancellationRequested();
        InstallationInventory? inventory;
        try { inventory = Read(root, id); }
        catch (InvalidDataException) { inventory = null; }
        // An inventory that is absent or fails Read's checks produces a result with NeedsInventory
        // set instead of an exception.
        if (inventory is null) return new() { NeedsInventory = true, Message = "No hay un inventario de archivos válido. Reparar descarga el paquete para poder verificarlo y guarda una copia de los archivos existentes." };
        var result = new GameVerificationResult();
        // Preserved files are neither checked nor counted. The list is built up front so that the
        // progress total is known.
        var files = inventory.Files.Where(file => !IsPreserved(file.Path, inventory.PreservePaths)).ToList();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var local = Resolve(root, file.Path);
            if (!File.Exists(local)) result.MissingFiles.Add(file.Path);
            else if (new FileInfo(local).Length != file.Size || !(await HashAsync(local, token)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) result.DamagedFiles.Add(file.Path);
            result.CheckedFiles++;
            // Progress is reported after every file, for example (3, 10, "data/a.pak").
            progress?.Report(new(result.CheckedFiles, files.Count, file.Path));
        }
        token.ThrowIfCancellationRequested();
        try
        {
            // A null result or a different Version (compared case-sensitively) marks version.json
            // as damaged.
            var local = JsonSerializer.Deserialize<LocalGameVersion>(File.ReadAllText(Resolve(root, "version.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (local?.Version != inventory.Version) result.DamagedFiles.Add("version.json");
        }
        catch (FileNotFoundException) { result.MissingFiles.Add("version.json"); }
        catch (JsonException) { result.DamagedFiles.Add("version.json"); }
        // version.json affects validity but is not included in CheckedFiles.
        result.IsValid = result.MissingFiles.Count + result.DamagedFiles.Count == 0;
        result.Message = result.IsValid ? $"Se han verificado {result.CheckedFiles} archivos. No se han encontrado daños. Se han excluido los archivos del usuario." :
            $"Verificación: {result.MissingFiles.Count} archivos ausentes y {result.DamagedFiles.Count} dañados. Usa Reparar instalación para restaurarlos.";
        return result;
    }
    public static void EnsureGameStopped(string root)
    {
        foreach (var process in Process.GetProcesses())
        using (process)
        {
            // Processes whose main module cannot be read, such as ones that have exited or are
            // denied, are skipped and not treated as running games.
            string? file; try { file = process.MainModule?.FileName; } catch (Exception exc) when (exc is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception) { continue; }
            if (file is not null && LibraryStorage.IsWithin(root, file)) throw new IOException("Cierra el juego antes de verificar, reparar o actualizar sus archivos.");
        }
    }
    public static async Task PreserveAsync(string source, string target, InstallationInventory next, InstallationInventory? previous, CancellationToken token)
    {
        if (!Directory.Exists(source)) return;
        // Ownership comes from the previous inventory when there is one, otherwise from the next
        // one.
        var owned = new HashSet<string>((previous ?? next).Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var rules = next.PreservePaths.Concat(previous?.PreservePaths ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (IsPreserved(next.Executable, rules)) throw new InvalidDataException("El ejecutable entra en conflicto con una ruta protegida del usuario.");
        // next is modified here, so writing it afterwards keeps the union of both rule sets.
        next.PreservePaths = rules;
        // A file is copied if it is not metadata and is either unowned or preserved. For example,
        // "Saves/slot1.dat" is copied even when listed, "mods/x.pak" is copied when not listed,
        // and a listed "game.exe" is skipped.
        var userFiles = Files(source).Where(f => { var r = Path.GetRelativePath(source, f).Replace('\\', '/'); return !IsMetadata(r) && (!owned.Contains(r) || IsPreserved(r, rules)); }).ToList();
        // Space for the total byte count is checked before any copy starts.
        LibraryStorage.EnsureSpace(target, userFiles.Sum(f => new FileInfo(f).Length));
        foreach (var file in userFiles)
        {
            token.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
            var destination = Resolve(target, relative);
            // A preserved file replaces the package's copy, because FileMode.Create truncates it.
            // Any other existing file counts as a conflict and stops the copy.
            if (File.Exists(destination) && !IsPreserved(relative, rules)) throw new IOException("Un archivo del paquete entra en conflicto con un archivo del usuario: " + relative + ". Se ha conservado la instalación existente.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
            await input.CopyToAsync(output, token);
        }
    }
}
