/*
 * Wraps a single version string, which is empty by default.
 */
namespace Talmerel.Models;

public class LocalGameVersion
{
    public string Version { get; set; } = "";
}
