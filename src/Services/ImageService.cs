/*
 * Hands out bitmaps for http and https URLs. Repeated requests are answered from an in-memory
 * cache keyed by exact URL text, and all callers share one in-flight load task per URL. Without an
 * injected client, a shared one with a 15 second timeout and an 8 MiB response buffer limit is
 * used.
 */
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace Talmerel.Services;

public sealed partial class ImageService(HttpClient? client=null)
{
    private static readonly HttpClient SharedClient=new(){Timeout=TimeSpan.FromSeconds(15),MaxResponseContentBufferSize=8_388_608};
    private readonly HttpClient client=client??SharedClient;
    private const int Capacity=32;
    private readonly object sync=new();
    private readonly Dictionary<string,BitmapImage> cache=new(StringComparer.Ordinal);
    private readonly Dictionary<string,Task<BitmapImage?>> pending=new(StringComparer.Ordinal);
    private readonly LinkedList<string> recent=new();
    public Task<BitmapImage?> GetImageAsync(string url)
    {
        // Relative URLs and other schemes get a completed null task with no network access.
        if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme is not ("https" or "http")) return Task.FromResult<BitmapImage?>(null);
        lock(sync)
        {
            // A cache hit moves the URL to the end of the recent list, marking it as most recently
            // used.
            if(cache.TryGetValue(url,out var image)) { recent.Remove(url); recent.AddLast(url); return Task.FromResult<BitmapImage?>(image); }
            // Concurrent callers for the same URL receive the same task rather than starting a
            // second load.
            if(pending.TryGetValue(url,out var active)) return active;
            // The load is started and registered under the lock, so two callers cannot both miss
            // and start separate loads.
            active=Task.Run(()=>LoadAsync(url));
            pending.Add(url,active);
            return active;
        }
    }
}
