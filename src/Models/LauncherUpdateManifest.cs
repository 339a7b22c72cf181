/*
 * Describes a launcher update: its version, download, hash, optional date and notes, and whether
 * it is mandatory.
 */
namespace Talmerel.Models;

public class LauncherUpdateManifest
{
    public string Version { get; set; } = "";
    public string Download { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string? ReleaseDate { get; set; }
    public string? ReleaseNotes { get; set; }
    public bool Mandatory { get; set; }
}
