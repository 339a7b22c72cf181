using Talmerel.Models;

namespace Talmerel.Services;

/// <summary>
/// Manifest is null whenever State is not Online; Message is always shown to the user.
/// </summary>
public sealed record ManifestLoadResult(LauncherManifest? Manifest, ConnectionState State, string Message);
