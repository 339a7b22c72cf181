using System.Diagnostics;
using System.IO;
using Talmerel.Models;
namespace Talmerel.Services;
public class GameLauncherService
{
    public bool Launch(GameManifest game, string gamePath)
    {
        // The executable path is combined without Resolve's validation; a missing file returns
        // false instead of throwing.
        var exe = Path.Combine(gamePath, game.Executable);
        if (!File.Exists(exe))
            return false;
        // UseShellExecute lets the system start the executable with the game folder as its working
        // directory.
        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = gamePath,
            UseShellExecute = true
        });
        return true;
    }
}
public record LibraryMoveResult(bool OriginalRetained, string Message);
