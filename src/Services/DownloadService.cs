/*
 * Streams one HTTP GET to a file on disk and reports cumulative progress after every chunk it
 * writes. The optional authorization is applied to the request first. A 401 while that
 * authorization is present ends its session and throws AccountException. Any other failure status
 * throws from EnsureSuccessStatusCode before the destination file is opened.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Talmerel.Models;

namespace Talmerel.Services;

public class DownloadService
{
    private readonly IDownloadAuthorization? _authorization;
    private readonly HttpClient _http;

    public DownloadService(IDownloadAuthorization? authorization=null,HttpMessageHandler? handler=null)
    {
        _authorization=authorization;
        // A handler passed in carries every request this service sends; with none, a new
        // HttpClientHandler is used.
        _http=new HttpClient(handler??new HttpClientHandler());
    }

    public async Task DownloadFileAsync(
        string url,
        string destination,
        IProgress<DownloadProgressInfo>? progress=null,
        CancellationToken cancellationToken=default)
    {
        using var request=new HttpRequestMessage(HttpMethod.Get,url);
        _authorization?.AuthorizeDownload(request);
        // Headers only, so the package is streamed to disk instead of buffered in memory.
        using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        // Checked only when an authorization was given; without one, a 401 falls through to
        // EnsureSuccessStatusCode and throws HttpRequestException.
        if(response.StatusCode==HttpStatusCode.Unauthorized&&_authorization is not null)
        {
            _authorization.InvalidateSession();
            throw new AccountException("La sesión ha caducado. Inicia sesión de nuevo desde CUENTA.",true);
        }
        response.EnsureSuccessStatusCode();
        // Null when the response carries no length; Percentage then stays 0 for the whole
        // download.
        var total=response.Content.Headers.ContentLength;
        var clock=Stopwatch.StartNew();
        await using var input=await response.Content.ReadAsStreamAsync(cancellationToken);
        // Opened only after the status checks, so a failed response creates no file;
        // FileMode.Create truncates any file already at destination.
        await using var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None,81920,true);
        var buffer=new byte[81920];
        long received=0;
        int read;
        while((read=await input.ReadAsync(buffer,cancellationToken))>0)
        {
            await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);
            received+=read;
            // For example, 40,960 of 163,840 bytes gives Percentage 25.0. The elapsed time is
            // floored at 1 ms, so a report made at time zero does not divide by zero.
            progress?.Report(new DownloadProgressInfo
            {
                BytesDownloaded=received,
                TotalBytes=total,
                Percentage=total>0?received*100.0/total.Value:0,
                BytesPerSecond=received/Math.Max(clock.Elapsed.TotalSeconds,0.001)
            });
        }
    }
}
