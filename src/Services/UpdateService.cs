using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace MicLauncher.Services;

/// <summary>One downloadable file attached to a release.</summary>
public sealed record UpdateAsset(string Name, string Url, long Size, IReadOnlyList<string>? AltUrls = null,
                                 string? Sha256 = null);

/// <summary>A release: version, tag, release notes, page URL and downloadable assets.</summary>
public sealed record UpdateInfo(string Version, string Tag, string Notes, string PageUrl,
                                IReadOnlyList<UpdateAsset> Assets)
{
    /// <summary>The per-user installer asset, or null when the release has none.</summary>
    public UpdateAsset? Installer =>
        Assets.FirstOrDefault(x => x.Name.StartsWith("MicLauncher-Setup", StringComparison.OrdinalIgnoreCase)
                                && x.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
}
