/*
 * Computes a file's SHA-256 as lowercase hex and compares it with an expected hash string.
 */
using System.IO;
using System.Security.Cryptography;

namespace Talmerel.Services;

public class HashService
{
    public async Task<string> CalculateSha256Async(string filePath,CancellationToken cancellationToken=default)
    {
        await using var stream=new FileStream(filePath,FileMode.Open,FileAccess.Read,FileShare.Read,81920,true);
        using var sha256=SHA256.Create();
        var hash=await sha256.ComputeHashAsync(stream,cancellationToken);
        // Produces 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public async Task<bool> VerifySha256Async(string filePath,string expectedHash,CancellationToken cancellationToken=default)
    {
        // A blank expected hash counts as a match and the file is not read.
        if(string.IsNullOrWhiteSpace(expectedHash))
            return true;
        var hash=await CalculateSha256Async(filePath,cancellationToken);
        // Trimming, removing spaces and lowercasing let "AB CD …" match the computed lowercase
        // value; other whitespace inside is kept.
        var expected=expectedHash.Trim().Replace(" ","").ToLowerInvariant();
        return hash==expected;
    }
}
