/*
 * Starts the updater from a private copy. It prunes old run folders in the temp directory, copies
 * the updater's whole folder into a new GUID-named run folder, and hashes the archive. It then
 * launches the copied updater, passing the parent process id, full paths and the hash as
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Talmerel.Services;

public static class UpdaterBootstrap
{
    public static Process Start(string updaterPath, string zipPath, string targetPath, string launchPath, int parentPid)
    {
        var sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(updaterPath))!;
        var root = Path.Combine(Path.GetTempPath(), "TalmerelUpdateRuns");
        Directory.CreateDirectory(root);
        // Only GUID-named folders last written more than seven days ago are deleted. Folders that
        // raise IO or access errors are skipped.
        foreach (var directory in Directory.GetDirectories(root))
            if (Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
                try { if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-7)) Directory.Delete(directory, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        var runDirectory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runDirectory);
        foreach (var source in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(runDirectory, Path.GetRelativePath(sourceDirectory, source));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The run folder is new, so no copy meets an existing file.
            File.Copy(source, destination);
        }
        using var archive = File.OpenRead(zipPath);
        // The archive's SHA-256 is passed as 64 uppercase hex digits.
        var archiveHash = Convert.ToHexString(SHA256.HashData(archive));
        var startInfo = new ProcessStartInfo(Path.Combine(runDirectory, Path.GetFileName(updaterPath)))
        {
            WorkingDirectory = runDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each value separately, so paths with spaces stay single arguments.
        foreach (var argument in new[] { "--pid", parentPid.ToString(), "--zip", Path.GetFullPath(zipPath), "--target", Path.GetFullPath(targetPath), "--launch", Path.GetFullPath(launchPath), "--sha256", archiveHash })
            startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo) ?? throw new IOException("Windows no ha podido iniciar el actualizador.");
    }
}
