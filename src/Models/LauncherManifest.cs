/*
 * Top-level catalog shape: one launcher update entry plus the list of games.
 */
using System.Collections.Generic;

namespace Talmerel.Models;

public class LauncherManifest
{
    public LauncherUpdateManifest Launcher { get; set; } = new();
    public List<GameManifest> Games { get; set; } = new();
}
