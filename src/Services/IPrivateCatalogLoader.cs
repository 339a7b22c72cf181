/*
 * Contract for loading a catalog asynchronously into a ManifestLoadResult.
 */
using System.Threading.Tasks;

namespace Talmerel.Services;

public interface IPrivateCatalogLoader
{
    Task<ManifestLoadResult> LoadAsync();
}
