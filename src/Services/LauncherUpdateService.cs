/*
 * Checks whether a launcher update manifest offers a newer version than the running assembly. It
 * downloads the update zip under a unique name into a LauncherUpdate folder in local application
 * data and verifies it against the manifest's SHA-256. It then starts an external updater with the
 * zip, the target directory, this executable's path and this process id. A caller typically checks
 * IsUpdateAvailable, passes the manifest to DownloadUpdateAsync, and gives the returned zip path
 * to StartUpdater.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Talmerel.Models;

namespace Talmerel.Services;

public class LauncherUpdateService
{
    private readonly DownloadService _downloadService;
    private readonly HashService _hashService;
    private readonly LogService _logService;

    public LauncherUpdateService(
        DownloadService downloadService,
        HashService hashService,
        LogService logService)
    {
        _downloadService=downloadService;
        _hashService=hashService;
        _logService=logService;
    }

    public Version GetCurrentVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0,0,0,0);
    }

    public bool IsUpdateAvailable(LauncherUpdateManifest remote)
    {
        // An unparseable manifest version is logged and reported as no update, without throwing.
        if(!Version.TryParse(remote.Version,out var remoteVersion))
        {
            _logService.Warning($"Invalid launcher version in manifest: {remote.Version}");
            return false;
        }

        var currentVersion=GetCurrentVersion();
        // Components compare numerically, so "1.10" is newer than "1.9", and "1.2.0" is newer than
        // "1.2" because the missing component ranks lower.
        return remoteVersion>currentVersion;
    }

    public async Task<string> DownloadUpdateAsync(
        LauncherUpdateManifest update,
        IProgress<DownloadProgressInfo>? progress=null,
        CancellationToken cancellationToken=default)
    {
        // Validate before downloading: the update version and SHA-256 are mandatory.
        if(!Version.TryParse(update.Version,out _)||
           string.IsNullOrWhiteSpace(update.Sha256)||
           update.Sha256.Length!=64||
           !update.Sha256.All(Uri.IsHexDigit))
        {
            // The hash must be exactly 64 hex digits in either case, the full length of a SHA-256
            // digest.
            throw new InvalidDataException("La actualización debe incluir una versión y un SHA-256 válidos.");
        }

        var stagingDirectory=Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelveZo",
            "Talmerel",
            "LauncherUpdate");

        Directory.CreateDirectory(stagingDirectory);

        // The GUID suffix keeps repeated downloads of the same version from colliding.
        var zipPath=Path.Combine(
            stagingDirectory,
            $"Talmerel_{update.Version}_{Guid.NewGuid():N}.zip");

        try
        {
            await _downloadService.DownloadFileAsync(
                update.Download,
                zipPath,
                progress,
                cancellationToken);

            // The hash is never blank here because of the check above, so the blank-hash shortcut
            // in VerifySha256Async cannot apply.
            var verified=await _hashService.VerifySha256Async(
                zipPath,
                update.Sha256,
                cancellationToken);

            if(!verified)
            {
                throw new InvalidDataException(
                    "La actualización de Talmerel no ha superado la verificación SHA-256.");
            }

            // A cancellation that arrives after verification still lands in the catch and discards
            // the zip.
            cancellationToken.ThrowIfCancellationRequested();
            _logService.Info("Talmerel update SHA-256 verified.");
            return zipPath;
        }
        catch
        {
            // Any failure, including a mismatch or a cancellation, removes the partial or rejected
            // zip before rethrowing the original exception.
            if(File.Exists(zipPath)) File.Delete(zipPath);
            throw;
        }
    }

    public void StartUpdater(
        string updaterPath,
        string updateZip,
        string applicationDirectory)
    {
        if(!File.Exists(updaterPath))
        {
            throw new FileNotFoundException(
                "No se encuentra el actualizador de Talmerel.",
                updaterPath);
        }

        // The current executable must exist on disk; its path and this process id are passed to
        // the updater.
        var launchPath=Environment.ProcessPath;
        if(string.IsNullOrWhiteSpace(launchPath)||!File.Exists(launchPath))
        {
            throw new FileNotFoundException(
                "No se ha podido localizar el ejecutable actual de Talmerel.");
        }

        var processId=Environment.ProcessId;

        _logService.Info(
            $"Starting Talmerel Updater. " +
            $"Updater: {updaterPath} | " +
            $"PID: {processId} | " +
            $"ZIP: {updateZip} | " +
            $"Target: {applicationDirectory} | " +
            $"Launch: {launchPath}");

        var process=UpdaterBootstrap.Start(updaterPath,updateZip,applicationDirectory,launchPath,processId);

        // A null process from UpdaterBootstrap.Start is turned into an exception, so returning
        // normally means the updater was started.
        if(process is null)
        {
            throw new InvalidOperationException(
                "Windows no ha podido iniciar el actualizador de Talmerel.");
        }

        _logService.Info(
            $"Talmerel Updater started successfully. " +
            $"PID: {process.Id}");
    }
}
