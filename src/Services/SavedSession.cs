namespace Talmerel.Services;

/// <summary>
/// The signed-in session as SessionStore keeps it; ExpiresAt is the server's expires_at.
/// </summary>
public sealed record SavedSession(string Username, string Token, string DeviceId, DateTimeOffset ExpiresAt);
