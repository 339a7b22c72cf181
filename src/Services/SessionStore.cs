/*
 * Keeps one saved session in a file encrypted with Windows data protection for the current user.
 * Load decrypts, parses and checks the session. It deletes the file when the file is oversized,
 * undecryptable, malformed or expired. Save rejects a bad token and replaces the file through a
 * temporary copy, and the plaintext bytes are wiped after use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talmerel.Services;

public sealed class SessionStore
{
    private readonly string _path;

    public SessionStore(string? dataRoot = null)
    {
        var root = dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelveZo", "Talmerel");
        _path = Path.Combine(root, "session.dat");
    }

    public SavedSession? Load()
    {
        if (!File.Exists(_path)) return null;
        byte[]? bytes = null;
        try
        {
            // A file over 16 KiB (16384 bytes) is removed before any decryption is tried.
            if (new FileInfo(_path).Length > 16 * 1024) { Clear(); return null; }
            bytes = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<SavedSession>(bytes);
            // A session that expires exactly now already counts as expired.
            if (session is null || !ValidToken(session.Token) || session.ExpiresAt <= DateTimeOffset.UtcNow) { Clear(); return null; }
            return session;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            Clear(); return null;
        }
        finally
        {
            // The decrypted JSON is wiped even when parsing throws.
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Save(SavedSession session)
    {
        if (!ValidToken(session.Token)) throw new ArgumentException("Sesión no válida.");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session);
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            // The session is written to a temporary file first, so a failed write leaves the
            // previous session file in place.
            File.Move(temporaryPath, _path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public void Clear() => File.Delete(_path);

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits. An uppercase letter or any other length is
    /// rejected.
    /// </summary>
    internal static bool ValidToken(string? token) => token?.Length == 64 && token.All(c => c is >= 'a' and <= 'f' || c is >= '0' and <= '9');
}
