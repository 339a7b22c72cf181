// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), the host service that
// SessionStore protects session.dat with and that only Windows has. The tests compile it in the
// package's place on other systems; the app never gets it. Protected bytes are a marker, a nonce
// and AES-GCM output under a key taken from the current user's name, the scope and the entropy,
// so only Unprotect turns them back, and anything else fails its tag check.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly byte[] Marker = "TDPAPI01"u8.ToArray();
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var protectedData = new byte[Marker.Length + NonceSize + TagSize + userData.Length];
        Marker.CopyTo(protectedData, 0);
        nonce.CopyTo(protectedData, Marker.Length);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, protectedData.AsSpan(Marker.Length + NonceSize + TagSize),
            protectedData.AsSpan(Marker.Length + NonceSize, TagSize));
        return protectedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var header = Marker.Length + NonceSize + TagSize;
        if (encryptedData.Length < header || !encryptedData.AsSpan(0, Marker.Length).SequenceEqual(Marker))
            throw new CryptographicException("Los datos no están protegidos.");
        var userData = new byte[encryptedData.Length - header];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        // A wrong key or altered bytes throw AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(Marker.Length, NonceSize), encryptedData.AsSpan(header),
            encryptedData.AsSpan(Marker.Length + NonceSize, TagSize), userData);
        return userData;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName;
        return SHA256.HashData([.. Encoding.UTF8.GetBytes($"{scope}:{owner}:"), .. entropy ?? []]);
    }
}
