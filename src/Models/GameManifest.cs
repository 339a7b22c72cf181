/*
 * One game's catalog entry, mapped to and from JSON, with a computed download check that is never
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talmerel.Models;

public class GameManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Download { get; set; } = "";
    /// <summary>
    /// This is true only when downloads are allowed, Download is an absolute http or https URL, and
    /// Sha256 is exactly 64 hex digits. For example, an ftp URL or a 63-character hash gives false.
    /// </summary>
    [JsonIgnore] public bool HasDownload => DownloadAvailable && Uri.TryCreate(Download, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && Sha256?.Length == 64 && Sha256.All(Uri.IsHexDigit);
    public bool DownloadAvailable { get; set; } = true;
    public string Executable { get; set; } = "";
    public string Cover { get; set; } = "";
    public string Description { get; set; } = "";
    public string? ReleaseDate { get; set; }
    public string? ReleaseNotes { get; set; }
    public long BuildSize { get; set; }
    public bool MandatoryUpdate { get; set; }
    public string Sha256 { get; set; } = "";
    public List<string> PreservePaths { get; set; } = new();
}
