/*
 * Snapshot of download progress. TotalBytes is nullable, so a total may be absent.
 */
namespace Talmerel.Models;

public class DownloadProgressInfo
{
    public long BytesDownloaded { get; set; }
    public long? TotalBytes { get; set; }

    public double Percentage { get; set; }
    public double BytesPerSecond { get; set; }
}
