/*
 * Turns the server's answers into account state. SetSession builds _session from a session answer
 * once SessionStore.ValidToken has accepted its token. LoadAsync fetches the private catalogue and
 * turns every outcome into a ManifestLoadResult instead of throwing.
 */
using System.Text.Json;
using Talmerel.Models;

namespace Talmerel.Services;

public sealed partial class AccountService : IPrivateCatalogLoader
{
    /// <summary>
    /// Case-insensitive matching lets the catalogue's camelCase keys, such as preservePaths in the
    /// tests, fill the model's PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Takes the server's {"token","user","device_id","expires_at"}; a token that SessionStore would
    /// refuse to save is refused here, so Persist never hands it one.
    /// </summary>
    private void SetSession(JsonElement answer)
    {
        string? token = answer.GetProperty("token").GetString();
        if (!SessionStore.ValidToken(token))
        {
            throw new AccountException("El servidor ha devuelto una sesión no válida.");
        }
        _session = new SavedSession(answer.GetProperty("user").GetString()!, token!,
            answer.GetProperty("device_id").GetString()!, answer.GetProperty("expires_at").GetDateTimeOffset());
    }

    public async Task<ManifestLoadResult> LoadAsync()
    {
        try
        {
            using JsonDocument catalog = await GetCatalogAsync();
            // A JSON null root deserializes to null, so it becomes a JsonException and ends in the
            // same invalid-catalogue result as malformed JSON.
            LauncherManifest manifest = catalog.RootElement.Deserialize<LauncherManifest>(CatalogOptions)
                ?? throw new JsonException();
            return new ManifestLoadResult(manifest, ConnectionState.Online, "Conectado al catálogo privado.");
        }
        catch (AccountException ex) when (ex.AuthorizationFailure)
        {
            return new ManifestLoadResult(null, ConnectionState.Offline, ex.Message);
        }
        catch (AccountException ex)
        {
            return new ManifestLoadResult(null, ConnectionState.ServerUnavailable, ex.Message);
        }
        catch (JsonException)
        {
            return new ManifestLoadResult(null, ConnectionState.ServerUnavailable, "El catálogo recibido no es válido.");
        }
    }
}
