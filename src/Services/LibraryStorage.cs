/*
 * Provides filesystem helpers for library operations: a cross-process lock file per library, a
 * free-space check with a fixed margin, a write probe, a path containment test and a reparse point
 * check.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Talmerel.Exceptions;

namespace Talmerel.Services;

/// <summary>Shared filesystem vocabulary for downloads and library moves.</summary>
public static class LibraryStorage
{
    /// <summary>
    /// 64 MiB that must stay free beyond the bytes being written.
    /// </summary>
    public const long SafetyMargin=64L*1024*1024;

    /// <summary>Exclusive per-library lock. It is released with the FileStream owner.</summary>
    public static FileStream AcquireLock(string library)
    {
        var lockRoot=Path.Combine(Path.GetTempPath(),"TalmerelLibraryLocks");
        Directory.CreateDirectory(lockRoot);
        // The lock name is the hex SHA-256 of the upper-cased full path, so differently cased
        // spellings of one folder share a lock file in the temp folder.
        var canonical=Path.GetFullPath(library).ToUpperInvariant();
        var name=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        try
        {
            // FileShare.None makes a second open fail with IOException while this stream stays
            // open; the lock file itself is left in place.
            return new FileStream(
                Path.Combine(lockRoot,name+".lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch(IOException ex)
        {
            throw new IOException(
                "Otra operación de Talmerel está utilizando la biblioteca. Espera a que termine.",
                ex);
        }
    }

    public static void EnsureSpace(string path,long requiredBytes)
    {
        var root=Path.GetPathRoot(Path.GetFullPath(path))!;
        var drive=new DriveInfo(root);
        if(!drive.IsReady)
            throw new DriveNotFoundException("La unidad de la biblioteca no está disponible. Reconéctala y reinténtalo.");
        // Negative sizes are refused. For example, with 10 GiB free, at most 10 GiB minus 64 MiB
        // may be required.
        if(requiredBytes<0||drive.AvailableFreeSpace-SafetyMargin<requiredBytes)
            throw new InsufficientStorageException("No hay suficiente espacio libre en la unidad de la biblioteca. Libera espacio y reinténtalo.");
    }

    /// <summary>Exercise the write permission needed by the destination parent.</summary>
    public static void EnsureWritable(string directory)
    {
        var probe=Path.Combine(directory,".talmerel-write-"+Guid.NewGuid().ToString("N"));
        // Creates, writes one byte to, and on close deletes a uniquely named file; any permission
        // or IO failure surfaces as an exception.
        using(var stream=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)) { stream.WriteByte(0); }
    }

    public static bool IsWithin(string parent,string child)
    {
        var p=Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        var c=Path.GetFullPath(child);
        // Appending the separator keeps "D:\Games2" from counting as inside "D:\Games". A path is
        // not within itself, and case is ignored.
        return c.StartsWith(p+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }

    public static void RejectLinks(string path)
    {
        // Walks from the path up through every ancestor until GetDirectoryName returns null at the
        // root. Components that do not exist yet are skipped, so a target that does not exist yet
        // passes as long as its existing ancestors are not links.
        for(var item=Path.GetFullPath(path);item is not null;item=Path.GetDirectoryName(item))
        {
            if(Directory.Exists(item)||File.Exists(item))
            {
                var attributes=File.GetAttributes(item);
                if(attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("No se pueden trasladar bibliotecas con carpetas o archivos enlazados.");
            }
        }
    }
}
