using System.IO;
using System.Windows.Media.Imaging;

namespace Talmerel.Services;

public sealed partial class ImageService
{
    private async Task<BitmapImage?> LoadAsync(string url)
    {
        try
        {
            var bytes=await client.GetByteArrayAsync(url);
            var image=new BitmapImage();
            image.BeginInit();
            // OnLoad decodes now, so the stream can go and the frozen image crosses threads.
            image.CacheOption=BitmapCacheOption.OnLoad;
            image.StreamSource=new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            lock(sync)
            {
                cache[url]=image;
                recent.Remove(url);
                recent.AddLast(url);
                // The front of recent is the least recently used.
                while(cache.Count>Capacity) { cache.Remove(recent.First!.Value); recent.RemoveFirst(); }
            }
            return image;
        }
        // Any failure to fetch or decode leaves the cover empty.
        catch { return null; }
        finally { lock(sync) pending.Remove(url); }
    }
}
