/*
 * Opens an existing folder in Explorer, passing the path in quotes so that spaces keep it one
 * argument. A missing folder is ignored.
 */
using System.Diagnostics;
using System.IO;

namespace Talmerel.Services;

public class SystemService
{
    public void OpenFolder(string path)
    {
        if (!Directory.Exists(path))
            return;

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{path}\"",
            UseShellExecute = true
        });
    }
}
