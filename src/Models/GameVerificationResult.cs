/*
 * Outcome of checking an installed game: a validity flag, a message, the number of files checked,
 * and lists of missing and damaged files.
 */
using System.Collections.Generic;

namespace Talmerel.Models;

public class GameVerificationResult
{
    public bool IsValid { get; set; }
    public bool NeedsInventory { get; set; }
    public int CheckedFiles { get; set; }
    public string Message { get; set; } = "";

    public List<string> MissingFiles { get; set; } = new();
    public List<string> DamagedFiles { get; set; } = new();
}
