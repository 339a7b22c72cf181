/*
 * Keeps a bearer-token session for a private account API and uses it to sign in, restore a
 * remembered sign-in, change a temporary password, sign out, load the catalog and authorize
 * release downloads. SendAsync is the single path to the API: it attaches the current token, turns
 * non-success statuses and transport errors into AccountException, and on 401 drops the session
 * both in memory and in SessionStore. Sign-in and restore both set the session first and then call
 * LoadUserAsync, so User is filled only after the server confirms the same username and device id.
 * Persist then decides whether the session is kept on disk.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talmerel.Services;

public sealed record AccountUser(string Username, string DisplayName, string Role, bool MustChangePassword);

/// <summary>
/// AuthorizationFailure is true for 401 responses and for the session or download-target checks,
/// and false for validation, availability and transport errors.
/// </summary>
public sealed class AccountException : Exception
{
    public AccountException(string message, bool authorizationFailure = false) : base(message)
    {
        AuthorizationFailure = authorizationFailure;
    }
    public bool AuthorizationFailure { get; }
}

public sealed partial class AccountService : IDisposable, IDownloadAuthorization
{
    private readonly HttpClient _http;
    private readonly SessionStore _store;
    /// <summary>
    /// Null means signed out; a non-null session may already be expired, which HasSession checks
    /// against the current UTC time.
    /// </summary>
    private SavedSession? _session;
    public AccountUser? User { get; private set; }
    public bool Remember { get; private set; }
    public string? StorageWarning { get; private set; }
    public string? CachedUsername => HasSession ? _session!.Username : null;
    public bool HasSession => _session is { } saved && saved.ExpiresAt > DateTimeOffset.UtcNow;
    /// <summary>
    /// Only one exact URI shape passes: https on port 443 to the API host, with no user info, query
    /// or fragment, and a release id of 1 to 18 digits with no leading zero. For example,
    /// ".../releases/42/download" matches, while ".../releases/042/download" fails because the
    /// first digit must be 1-9.
    /// </summary>
    public static bool IsDownloadUri(Uri uri) =>
        uri.Scheme == "https" && uri.Host == "belvezo.example" && uri.Port == 443 &&
        uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "" &&
        Regex.IsMatch(uri.AbsolutePath, "^/talmerel/api/v1/releases/[1-9][0-9]{0,17}/download$");

    /// <summary>
    /// The token is attached only when the target passes IsDownloadUri, the session is live and no
    /// password change is pending; otherwise the request is left untouched and an authorization
    /// failure is thrown.
    /// </summary>
    public void AuthorizeDownload(HttpRequestMessage request)
    {
        if (request.RequestUri is null || !IsDownloadUri(request.RequestUri))
        {
            throw new AccountException("La descarga no pertenece a la API privada de Talmerel.", true);
        }
        if (!HasSession || (User?.MustChangePassword ?? false))
        {
            throw new AccountException("Inicia sesión y cambia tu contraseña temporal antes de descargar.", true);
        }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token);
    }

    /// <summary>
    /// Clears memory and disk without calling the server; Remember and StorageWarning keep their
    /// values.
    /// </summary>
    public void InvalidateSession()
    {
        _session = null;
        User = null;
        _store.Clear();
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it.
    /// </summary>
    public async Task<JsonDocument> GetCatalogAsync()
    {
        if (!HasSession || (User?.MustChangePassword ?? false))
        {
            throw new AccountException("Inicia sesión desde CUENTA para ver tus proyectos autorizados.", true);
        }
        return await SendAsync(HttpMethod.Get, "catalog");
    }

    public AccountService(string? dataRoot = null, HttpMessageHandler? handler = null)
    {
        _store = new SessionStore(dataRoot);
        // With redirects off, a 3xx response reaches SendAsync as a non-success status instead of
        // being followed. The trailing slash keeps "v1" when relative paths resolve, so "catalog"
        // becomes ".../api/v1/catalog".
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new Uri("https://belvezo.example/talmerel/api/v1/"),
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 4 * 1024 * 1024
        };
    }

    /// <summary>
    /// A stored session is only ever written with Remember on, so finding one restores Remember as
    /// true. Errors from LoadUserAsync propagate to the caller.
    /// </summary>
    public async Task RestoreAsync()
    {
        User = null;
        _session = _store.Load();
        Remember = _session is not null;
        if (_session is null) { return; }
        await LoadUserAsync();
        // A pending password change removes the saved copy but keeps the in-memory session, so the
        // user can still change the password.
        if (User!.MustChangePassword) { _store.Clear(); }
        else { Persist(); }
    }

    public async Task LoginAsync(string username, string password, bool remember)
    {
        // Everything is reset before the request, so a failed login leaves the service signed out
        // with nothing stored. The username is trimmed and the password is sent exactly as typed.
        _store.Clear();
        _session = null;
        User = null;
        StorageWarning = null;
        Remember = remember;
        using JsonDocument result = await SendAsync(HttpMethod.Post, "auth/login", new { username = username.Trim(), password, device = "Talmerel para Windows" });
        SetSession(result.RootElement);
        await LoadUserAsync();
        Persist();
    }

    public async Task ChangePasswordAsync(string current, string replacement)
    {
        // Length is counted in runes, so a character outside the BMP counts once. For example, 15
        // "ñ" is 15 runes and 30 bytes and passes, while 130 "ñ" is 260 bytes and is rejected.
        if (replacement.EnumerateRunes().Count() < 15 || Encoding.UTF8.GetByteCount(replacement) > 256 || replacement.Contains('\0'))
        {
            throw new AccountException("Usa al menos 15 caracteres y como máximo 256 bytes.");
        }
        if (current == replacement)
        {
            throw new AccountException("La nueva contraseña debe ser diferente de la actual.");
        }
        using JsonDocument result = await SendAsync(HttpMethod.Post, "auth/password", new { current, replacement });
        SetSession(result.RootElement);
        // The flag is cleared locally rather than reloaded from auth/me; Persist below can then
        // save the session if Remember is on.
        if (User is not null)
        {
            User = User with { MustChangePassword = false };
        }
        Persist();
    }

    public async Task<bool> LogoutAsync()
    {
        // The stored copy is removed before the server call, so it is gone even if revocation
        // fails. The method returns false only when that call throws AccountException, and the
        // local state is reset in every case.
        _store.Clear();
        bool revoked = true;
        try { if (_session is not null) { using (await SendAsync(HttpMethod.Post, "auth/logout", new { })) { } } }
        catch (AccountException) { revoked = false; }
        finally
        {
            _session = null;
            User = null;
            Remember = false;
            StorageWarning = null;
        }
        return revoked;
    }

    /// <summary>
    /// The session is read after the await because another call, such as InvalidateSession, may
    /// clear it meanwhile. A mismatch drops only the in-memory session.
    /// </summary>
    private async Task LoadUserAsync()
    {
        using JsonDocument result = await SendAsync(HttpMethod.Get, "auth/me");
        SavedSession saved = _session ?? throw new AccountException("La sesión ya no está disponible.");
        string username = result.RootElement.GetProperty("user").GetString()!;
        if (saved.Username != username || saved.DeviceId != result.RootElement.GetProperty("device_id").GetString())
        {
            _session = null;
            throw new AccountException("La sesión local no coincide con la sesión autenticada por el servidor.");
        }
        User = new AccountUser(username,
            result.RootElement.GetProperty("display_name").GetString()!,
            result.RootElement.GetProperty("role").GetString()!,
            result.RootElement.GetProperty("must_change_password").GetBoolean());
    }

    /// <summary>
    /// Saves only when Remember is on, a user is loaded and no password change is pending;
    /// otherwise it clears the store. The listed storage errors become StorageWarning, so the
    /// sign-in itself still succeeds.
    /// </summary>
    private void Persist()
    {
        StorageWarning = null;
        try
        {
            if (Remember && User is { MustChangePassword: false } && _session is not null) { _store.Save(_session); }
            else { _store.Clear(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            StorageWarning = "La sesión está abierta, pero Windows no ha podido guardarla. Tendrás que identificarte al volver a abrir Talmerel.";
        }
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using HttpRequestMessage request = new(method, path);
        try
        {
            if (body is not null)
            {
                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            // The token is sent whenever a session exists, even an expired one, and the server's
            // answer decides.
            if (_session is not null) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.Token); }
            using HttpResponseMessage response = await _http.SendAsync(request);
            if ((int)response.StatusCode is < 200 or >= 300)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    _session = null; _store.Clear();
                }
                throw new AccountException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "No se ha podido autorizar la operación." : "El servicio de cuentas no está disponible en este momento.", response.StatusCode == System.Net.HttpStatusCode.Unauthorized);
            }
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            // The parse is capped at 4 MiB, which matches MaxResponseContentBufferSize. The
            // returned document must be disposed by the caller.
            return JsonDocument.Parse(bytes.AsMemory(0, Math.Min(bytes.Length, 4 * 1024 * 1024)));
        }
        catch (HttpRequestException) { throw new AccountException("No puedo comunicar con belvezo.example en este momento."); }
        // HttpClient reports its own time-out as a cancellation.
        catch (TaskCanceledException) { throw new AccountException("El servidor ha tardado demasiado en responder."); }
    }

    public void Dispose() => _http.Dispose();
}
