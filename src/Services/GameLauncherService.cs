using System.Diagnostics;
using System.IO;
using Talmerel.Models;
namespace Talmerel.Services;
public class GameLauncherService
{
    public bool Launch(GameManifest game, string gamePath)
    {
        // Resolve keeps the executable inside the game folder and throws for any other path; a
        // missing file returns false instead of throwing.
        var exe = GameIntegrityService.Resolve(gamePath, game.Executable);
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
