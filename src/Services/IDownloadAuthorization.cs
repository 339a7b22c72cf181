/*
 * Contract for adding authorization to a download request and for dropping the current session.
 */
using System.Net.Http;

namespace Talmerel.Services;

public interface IDownloadAuthorization
{
    void AuthorizeDownload(HttpRequestMessage request);
    void InvalidateSession();
}
