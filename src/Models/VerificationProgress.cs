/*
 * Progress report for file verification: files checked so far, the total, and the current path.
 */
namespace Talmerel.Models;

public record VerificationProgress(
    int CheckedFiles,
    int TotalFiles,
    string Path
);
