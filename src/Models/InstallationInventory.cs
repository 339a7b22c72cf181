/*
 * Record of an installation: the game, version, executable and package hash, plus each installed
 * file with its hash and size.
 */
using System.Collections.Generic;

namespace Talmerel.Models;

public sealed class InstallationInventory
{
    /// <summary>
    /// Schema defaults to 1 for inventories built in code.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string GameId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Executable { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public List<string> PreservePaths { get; set; } = new();
    public List<InstalledFile> Files { get; set; } = new();
}

public sealed class InstalledFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
