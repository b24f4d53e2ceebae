/*
 * Searches the Modrinth and CurseForge catalogues and turns their JSON into CommunityItem and
 * CommunityFile records, then resolves the display names of a file's dependencies. SearchAsync and
 * GetFilesAsync pick a source-specific path. Every path sends a full game version such as "1.20.1"
 * to the server as a filter. A two-part version such as "1.20" is instead checked locally with
 * MatchesMajor after the response arrives. Shared helpers read JSON fields leniently, map loader
 * names and ids, localize tags and build the compatibility summary. Dependency names are cached in
 * a static dictionary shared by every instance.
 */
using System.Text.Json;

namespace MicLauncher.Services;

public sealed class CommunityService
{
    /// <summary>
    /// Requests go through the shared client from HttpService. CurseForge calls add their key per
    /// request, so nothing source-specific is set on the client itself.
    /// </summary>
    private static readonly HttpClient Client = HttpService.Client;
    /// <summary>
    /// Static and shared across instances and concurrent calls, so every read and write takes a
    /// lock on it. Keys have the form "source:projectId", so equal ids from the two catalogues stay
    /// apart.
    /// </summary>
    private static readonly Dictionary<string, string> DependencyNameCache = [];

    /// <summary>
    /// Only the exact string "curseforge" routes to CurseForge; any other source value, including
    /// null or an empty string, searches Modrinth.
    /// </summary>
    public async Task<List<CommunityItem>> SearchAsync(string source, string type, string query, string gameVersion, string loader, int offset = 0, int limit = 50, CancellationToken ct = default)
        => source == "curseforge"
            ? await SearchCurseForgeAsync(type, query, gameVersion, loader, offset, limit, ct).ConfigureAwait(false)
            : await SearchModrinthAsync(type, query, gameVersion, loader, offset, limit, ct).ConfigureAwait(false);

    /// <summary>
    /// True when the value has exactly one dot: "1.20" gives true, while "1.20.1" and "1" give
    /// false. Such values are filtered locally instead of being sent to the server.
    /// </summary>
    private static bool IsMajorVersion(string value)
        => !string.IsNullOrWhiteSpace(value) && value.Count(c => c == '.') == 1;

    /// <summary>
    /// Matches on the exact value or on a "major." prefix, so "1.20" accepts "1.20" and "1.20.4"
    /// but not "1.200".
    /// </summary>
    private static bool MatchesMajor(IEnumerable<string> versions, string major)
        => versions.Any(x => x.Equals(major, StringComparison.OrdinalIgnoreCase) || x.StartsWith(major + ".", StringComparison.OrdinalIgnoreCase));

    private static async Task<List<CommunityItem>> SearchModrinthAsync(string type, string query, string gameVersion, string loader, int offset, int limit, CancellationToken ct)
    {
        // Modrinth facets are a list of OR groups that are combined with AND. Each filter is added
        // as its own single-entry group, so every filter must hold.
        var facets = new List<List<string>> { new() { "project_type:" + type } };
        var majorFilter = IsMajorVersion(gameVersion);
        // A major version is left out of the query because Modrinth would need an exact version.
        // It is filtered after the response instead.
        if (!string.IsNullOrWhiteSpace(gameVersion) && !majorFilter) facets.Add(new() { "versions:" + gameVersion });
        // The loader is sent as a category facet only for mods and modpacks. Other project types
        // are searched without it.
        if (!string.IsNullOrWhiteSpace(loader) && type is "mod" or "modpack") facets.Add(new() { "categories:" + loader });
        // The facet list is serialized to JSON and then URL-escaped as one parameter. A null query
        // becomes an empty search.
        var url = $"https://api.modrinth.com/v2/search?limit={limit}&offset={offset}&query={Uri.EscapeDataString(query ?? "")}&facets={Uri.EscapeDataString(JsonSerializer.Serialize(facets))}";
        using var doc = JsonDocument.Parse(await Client.GetStringAsync(url, ct).ConfigureAwait(false));
        var items = new List<CommunityItem>();
        if (!doc.RootElement.TryGetProperty("hits", out var hits)) return items;
        foreach (var h in hits.EnumerateArray())
        {
            // Prefers display_categories and falls back to categories when the first is missing or
            // has no usable strings.
            var categories = ReadStrings(h, "display_categories");
            if (categories.Count == 0) categories = ReadStrings(h, "categories");
            // Loader names are split out of the categories for the compatibility text. The
            // remaining categories become at most six localized, distinct tags.
            var loaders = categories.Where(IsLoader).Select(LoaderLabel).Distinct().ToList();
            var tags = categories.Where(x => !IsLoader(x)).Select(LocalizeTag).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(6).ToList();
            var versions = ReadStrings(h, "versions");
            // Hits are dropped here after paging, so a major-version search can return fewer than
            // the limit even when more matches exist.
            if (majorFilter && !MatchesMajor(versions, gameVersion)) continue;
            var slug = Get(h, "slug");
            // Picks the website path segment for the project page link. Any type other than the
            // four listed falls back to "mod".
            var path = type is "modpack" ? "modpack" : type is "resourcepack" ? "resourcepack" : type is "shader" ? "shader" : type is "datapack" ? "datapack" : "mod";
            items.Add(new CommunityItem
            {
                Source = "modrinth",
                Id = Get(h, "project_id"),
                Name = Get(h, "title"),
                Description = Get(h, "description"),
                Author = Get(h, "author"),
                Downloads = h.TryGetProperty("downloads", out var downloads) ? downloads.GetInt64() : 0,
                IconUrl = Get(h, "icon_url"),
                Type = type,
                Tags = tags,
                Compatibility = BuildCompatibility(loaders, versions),
                PageUrl = string.IsNullOrWhiteSpace(slug) ? "" : $"https://modrinth.com/{path}/{slug}",
                Updated = GetDate(h, "date_modified")
            });
        }
        return items;
    }

    private static async Task<List<CommunityItem>> SearchCurseForgeAsync(string type, string query, string gameVersion, string loader, int offset, int limit, CancellationToken ct)
    {
        var apiKey = CurseForgeCredentials.ApiKey;
        // Maps the requested type to a CurseForge class id. Any type not listed, including "mod",
        // uses 6.
        var classId = type switch { "modpack" => 4471, "resourcepack" => 12, "shader" => 6552, "datapack" => 6945, _ => 6 };
        var majorFilter = IsMajorVersion(gameVersion);
        // The page size is capped at 50. Index is the item offset, the same meaning as offset on
        // the Modrinth path.
        var url = $"https://api.curseforge.com/v1/mods/search?gameId=432&classId={classId}&index={offset}&pageSize={Math.Min(limit, 50)}" +
            $"&searchFilter={Uri.EscapeDataString(query ?? "")}";
        if (!string.IsNullOrWhiteSpace(gameVersion) && !majorFilter) url += $"&gameVersion={Uri.EscapeDataString(gameVersion)}";
        var loaderType = LoaderType(loader);
        // LoaderType returns 0 for an empty or unknown loader, and the filter is then left out.
        if (loaderType > 0) url += $"&modLoaderType={loaderType}";
        using var msg = new HttpRequestMessage(HttpMethod.Get, url);
        msg.Headers.Add("x-api-key", apiKey);
        using var resp = await Client.SendAsync(msg, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is read before the status check, so the exception text can include the status
        // code and at most the first 300 characters of the response.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"CurseForge 请求失败：{(int)resp.StatusCode} {body[..Math.Min(300, body.Length)]}");
        using var doc = JsonDocument.Parse(body);
        var items = new List<CommunityItem>();
        if (!doc.RootElement.TryGetProperty("data", out var data)) return items;
        foreach (var h in data.EnumerateArray())
        {
            var author = "";
            if (h.TryGetProperty("authors", out var authors) && authors.ValueKind == JsonValueKind.Array)
            {
                // Only the first listed author is shown. An empty array yields a default element
                // whose kind is not Object, so author stays empty.
                var first = authors.EnumerateArray().FirstOrDefault();
                if (first.ValueKind == JsonValueKind.Object) author = Get(first, "name");
            }
            var icon = "";
            if (h.TryGetProperty("logo", out var logo) && logo.ValueKind == JsonValueKind.Object) icon = Get(logo, "url");
            var tags = new List<string>();
            if (h.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in categories.EnumerateArray())
                {
                    var slug = Get(c, "slug");
                    var name = Get(c, "name");
                    // Uses the category slug for localization when present and falls back to the
                    // display name. Unknown values pass through unchanged.
                    var tag = LocalizeTag(string.IsNullOrWhiteSpace(slug) ? name : slug);
                    if (!string.IsNullOrWhiteSpace(tag)) tags.Add(tag);
                }
            }
            var loaders = new List<string>();
            var versions = new List<string>();
            if (h.TryGetProperty("latestFilesIndexes", out var indexes) && indexes.ValueKind == JsonValueKind.Array)
            {
                foreach (var i in indexes.EnumerateArray())
                {
                    // Builds distinct loader and version lists from latestFilesIndexes. Loader ids
                    // with no known label give "", which is skipped.
                    var l = LoaderLabelFromCurse(GetInt(i, "modLoader"));
                    if (!string.IsNullOrWhiteSpace(l) && !loaders.Contains(l)) loaders.Add(l);
                    var v = Get(i, "gameVersion");
                    if (!string.IsNullOrWhiteSpace(v) && !versions.Contains(v)) versions.Add(v);
                }
            }
            // As on the Modrinth path, major-version filtering happens after paging, so a page can
            // come back short.
            if (majorFilter && !MatchesMajor(versions, gameVersion)) continue;
            var page = "";
            if (h.TryGetProperty("links", out var links) && links.ValueKind == JsonValueKind.Object) page = Get(links, "websiteUrl");
            items.Add(new CommunityItem
            {
                Source = "curseforge", Id = h.TryGetProperty("id", out var id) ? id.GetInt32().ToString() : "",
                Name = Get(h, "name"), Description = Get(h, "summary"), Author = author,
                Downloads = h.TryGetProperty("downloadCount", out var dl) ? dl.GetInt64() : 0,
                IconUrl = icon, Type = type, Tags = tags.Distinct().Take(6).ToList(),
                Compatibility = BuildCompatibility(loaders, versions), PageUrl = page,
                Updated = GetDate(h, "dateModified")
            });
        }
        return items;
    }

    /// <summary>
    /// CurseForge items go to the paged file listing. Modrinth items fetch every version of the
    /// project in one request, with exact-version and loader filters passed as JSON arrays in the
    /// query.
    /// </summary>
    public async Task<List<CommunityFile>> GetFilesAsync(CommunityItem item, string gameVersion, string loader, CancellationToken ct = default)
    {
        if (item.Source == "curseforge") return await GetCurseForgeFilesAsync(item, gameVersion, loader, ct).ConfigureAwait(false);
        var url = $"https://api.modrinth.com/v2/project/{Uri.EscapeDataString(item.Id)}/version";
        var filters = new List<string>();
        var majorFilter = IsMajorVersion(gameVersion);
        if (!string.IsNullOrWhiteSpace(gameVersion) && !majorFilter) filters.Add("game_versions=" + Uri.EscapeDataString("[\"" + gameVersion + "\"]"));
        // Unlike the search, the loader filter here applies to every project type.
        if (!string.IsNullOrWhiteSpace(loader)) filters.Add("loaders=" + Uri.EscapeDataString("[\"" + loader + "\"]"));
        if (filters.Count > 0) url += "?" + string.Join("&", filters);
        using var doc = JsonDocument.Parse(await Client.GetStringAsync(url, ct).ConfigureAwait(false));
        var files = new List<CommunityFile>();
        foreach (var v in doc.RootElement.EnumerateArray())
        {
            var version = Get(v, "version_number");
            var versions = new List<string>();
            if (v.TryGetProperty("game_versions", out var gv) && gv.ValueKind == JsonValueKind.Array) versions.AddRange(gv.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != ""));
            // With a major filter, a version is skipped unless one of its game versions matches,
            // for example "1.20" against "1.20.1".
            if (majorFilter && !MatchesMajor(versions, gameVersion)) continue;
            var loaders = new List<string>();
            if (v.TryGetProperty("loaders", out var ls) && ls.ValueKind == JsonValueKind.Array) loaders.AddRange(ls.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != ""));
            var deps = new List<CommunityDependency>();
            if (v.TryGetProperty("dependencies", out var dependencies) && dependencies.ValueKind == JsonValueKind.Array)
            {
                foreach (var dep in dependencies.EnumerateArray())
                {
                    // Only dependencies marked "required" with a non-empty project id are kept.
                    // Optional, incompatible and embedded ones are dropped.
                    if (Get(dep, "dependency_type") != "required") continue;
                    var projectId = Get(dep, "project_id");
                    if (!string.IsNullOrWhiteSpace(projectId)) deps.Add(new CommunityDependency { ProjectId = projectId });
                }
            }
            if (v.TryGetProperty("files", out var fs)) foreach (var f in fs.EnumerateArray())
            {
                // A file with primary set to false is skipped. A file with no primary field is
                // accepted.
                if (f.TryGetProperty("primary", out var p) && !p.GetBoolean()) continue;
                var url2 = Get(f, "url");
                if (string.IsNullOrWhiteSpace(url2)) continue;
                files.Add(new CommunityFile
                {
                    Source = "modrinth",
                    Url = url2,
                    FileName = Get(f, "filename"),
                    Version = version,
                    GameVersions = versions,
                    Loaders = loaders,
                    Dependencies = deps,
                    Downloads = f.TryGetProperty("downloads", out var fd) ? fd.GetInt64() : 0,
                    Published = GetDate(v, "date_published"),
                    ReleaseType = Get(v, "version_type") is { Length: > 0 } rt ? rt : "release"
                });
                // Stops after the first accepted file, so each Modrinth version contributes at
                // most one entry. That entry shares the version's lists of versions, loaders and
                // dependencies.
                break;
            }
        }
        return files;
    }

    /// <summary>
    /// Looks up a readable name for each required dependency of the file, using the cache first and
    /// the file's source API on a miss. The result keeps the order of the file's dependencies.
    /// </summary>
    public async Task<List<CommunityDependency>> ResolveDependencyNamesAsync(CommunityFile file, CancellationToken ct = default)
    {
        var result = new List<CommunityDependency>();
        foreach (var dep in file.Dependencies.Where(x => x.Required))
        {
            var name = "";
            var key = $"{file.Source}:{dep.ProjectId}";
            // The lock is held only for the lookup, never across an await. Two concurrent misses
            // for the same key can both fetch, and the later write wins.
            lock (DependencyNameCache) DependencyNameCache.TryGetValue(key, out name);
            // A cached entry is always non-blank, so a cache hit skips the network entirely.
            if (string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    if (file.Source == "curseforge")
                    {
                        var apiKey = CurseForgeCredentials.ApiKey;
                        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.curseforge.com/v1/mods/" + dep.ProjectId);
                        request.Headers.Add("x-api-key", apiKey);
                        using var response = await Client.SendAsync(request, ct).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                            if (doc.RootElement.TryGetProperty("data", out var data)) name = Get(data, "name");
                        }
                    }
                    else
                    {
                        // The Modrinth branch reads the project title. Any error on either branch but a
                        // cancellation is swallowed by the empty catch and leaves the name blank.
                        using var doc = JsonDocument.Parse(await Client.GetStringAsync("https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(dep.ProjectId), ct).ConfigureAwait(false));
                        name = Get(doc.RootElement, "title");
                    }
                }
                catch when (!ct.IsCancellationRequested)
                {
                }
                // A failed or empty lookup falls back to the project id. Only a real name is
                // cached, so a later call looks the id up again.
                if (string.IsNullOrWhiteSpace(name)) name = dep.ProjectId;
                else lock (DependencyNameCache) DependencyNameCache[key] = name;
            }
            result.Add(new CommunityDependency { ProjectId = dep.ProjectId, Name = name });
        }
        return result;
    }

    /// <summary>
    /// Pages through the file list 50 at a time. Exact version and loader filters go in the URL,
    /// and a major version is matched per file.
    /// </summary>
    private static async Task<List<CommunityFile>> GetCurseForgeFilesAsync(CommunityItem item, string gameVersion, string loader, CancellationToken ct)
    {
        var apiKey = CurseForgeCredentials.ApiKey;
        var majorFilter = IsMajorVersion(gameVersion);
        var loaderType = LoaderType(loader);
        var files = new List<CommunityFile>();
        var offset = 0;
        while (true)
        {
            var url = $"https://api.curseforge.com/v1/mods/{item.Id}/files?pageSize=50&index={offset}";
            if (!string.IsNullOrWhiteSpace(gameVersion) && !majorFilter) url += "&gameVersion=" + Uri.EscapeDataString(gameVersion);
            if (loaderType > 0) url += "&modLoaderType=" + loaderType;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("x-api-key", apiKey);
            using var response = await Client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"CurseForge 请求失败：{(int)response.StatusCode}");
            using var doc = JsonDocument.Parse(body);
            // A missing or non-array data field ends the loop and keeps the files gathered so far.
            // An empty page also ends it.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) break;
            var count = data.GetArrayLength();
            if (count == 0) break;
            foreach (var f in data.EnumerateArray())
            {
                var name = Get(f, "fileName");
                var url2 = Get(f, "downloadUrl");
                // When downloadUrl is empty, a CDN link is built from the file id. For example, id
                // 4567890 and name "a.jar" give /files/4567/890/a.jar.
                if (string.IsNullOrWhiteSpace(url2) && !string.IsNullOrWhiteSpace(name) && f.TryGetProperty("id", out var fileId) && fileId.TryGetInt32(out var fid))
                    url2 = $"https://mediafilez.forgecdn.net/files/{fid / 1000}/{fid % 1000}/{Uri.EscapeDataString(name)}";
                var versions = new List<string>();
                if (f.TryGetProperty("gameVersions", out var gv) && gv.ValueKind == JsonValueKind.Array)
                    versions.AddRange(gv.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != ""));
                // The major-version check runs per file after the page is fetched, so pages keep
                // advancing even when every file on them is skipped.
                if (majorFilter && !MatchesMajor(versions, gameVersion)) continue;
                var deps = new List<CommunityDependency>();
                if (f.TryGetProperty("dependencies", out var dependencies) && dependencies.ValueKind == JsonValueKind.Array)
                {
                    foreach (var dep in dependencies.EnumerateArray())
                    {
                        // Only entries with relationType 3 become dependencies. A missing or
                        // non-integer modId reads as 0 and is dropped.
                        if (GetInt(dep, "relationType") != 3) continue;
                        var projectId = GetInt(dep, "modId").ToString();
                        if (projectId != "0") deps.Add(new CommunityDependency { ProjectId = projectId });
                    }
                }
                // Loaders are taken from the file's gameVersions strings, which can hold loader
                // names. For example, "NeoForge" becomes "neoforge", while version strings are
                // ignored.
                files.Add(new CommunityFile
                {
                    Source = "curseforge", Url = url2, FileName = name, Version = Get(f, "displayName"),
                    GameVersions = versions, Loaders = versions.Where(x => x is "Fabric" or "Forge" or "NeoForge" or "Quilt").Select(x => x.ToLowerInvariant()).ToList(),
                    Dependencies = deps, Downloads = f.TryGetProperty("downloadCount", out var dl) ? dl.GetInt64() : 0,
                    Published = GetDate(f, "fileDate"),
                    ReleaseType = GetInt(f, "releaseType") switch { 2 => "beta", 3 => "alpha", _ => "release" }
                });
            }
            // Ends on a short page, or once the running offset passes 2000. With full pages of 50
            // that happens after the 41st page, when offset reaches 2050.
            if (count < 50 || (offset += count) > 2000) break;
        }
        return files;
    }

    /// <summary>
    /// Returns an empty list when the property is missing or not an array. Null and blank entries
    /// are removed.
    /// </summary>
    private static List<string> ReadStrings(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array) return [];
        return arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    /// <summary>
    /// Compares case-insensitively, so "Fabric" and "fabric" both count as loaders.
    /// </summary>
    private static bool IsLoader(string value) => value.ToLowerInvariant() is "fabric" or "forge" or "neoforge" or "quilt";

    /// <summary>
    /// Gives known loaders their display casing and passes any other value through unchanged.
    /// </summary>
    private static string LoaderLabel(string value) => value.ToLowerInvariant() switch
    {
        "fabric" => "Fabric",
        "forge" => "Forge",
        "neoforge" => "NeoForge",
        "quilt" => "Quilt",
        _ => value
    };

    /// <summary>
    /// Turns a CurseForge modLoader id into a label. Unknown ids give "", which callers skip.
    /// </summary>
    private static string LoaderLabelFromCurse(int type) => type switch
    {
        1 => "Forge",
        4 => "Fabric",
        5 => "Quilt",
        6 => "NeoForge",
        _ => ""
    };

    /// <summary>
    /// Maps known tag slugs to Chinese labels, case-insensitively. Unmapped values come back
    /// unchanged, in their original casing.
    /// </summary>
    private static string LocalizeTag(string value) => value.ToLowerInvariant() switch
    {
        "multiplayer" => "多人",
        "optimization" => "性能优化",
        "lightweight" => "轻量",
        "adventure" => "冒险",
        "magic" => "魔法",
        "technology" => "科技",
        "storage" => "存储",
        "worldgen" => "世界生成",
        "decoration" => "装饰",
        "library" => "库",
        "utility" => "实用",
        "equipment" => "装备",
        "mobs" => "生物",
        "food" => "食物",
        "game-mechanics" => "游戏机制",
        "transportation" => "交通",
        "cursed" => "邪门",
        "challenging" => "挑战",
        "quests" => "任务",
        "combat" => "战斗",
        "hardcore" => "硬核",
        "survival" => "生存",
        "datapack" => "数据包",
        "world" => "世界",
        "biomes" => "生物群系",
        "dimensions" => "维度",
        "structures" => "结构",
        "client" => "客户端",
        "server" => "服务端",
        _ => value
    };

    /// <summary>
    /// Joins the distinct loaders with "/" and appends the oldest parseable game version as
    /// "major.minor+". Either part is dropped when empty. For example, loaders Fabric and Forge
    /// with versions "1.20.1", "1.19.2-pre1" and "1.21" give "Fabric/Forge 1.19+".
    /// </summary>
    private static string BuildCompatibility(IEnumerable<string> loaders, IEnumerable<string> versions)
    {
        var loaderText = string.Join("/", loaders.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
        Version? oldest = null;
        foreach (var version in versions)
        {
            // Drops any suffix after a dash before parsing, so "1.19.2-pre1" compares as 1.19.2.
            // Strings that still fail Version.TryParse are ignored.
            var core = version.Split('-')[0];
            if (Version.TryParse(core, out var parsed) && (oldest is null || parsed < oldest)) oldest = parsed;
        }
        var versionText = oldest is null ? "" : $"{oldest.Major}.{oldest.Minor}+";
        return string.Join(" ", new[] { loaderText, versionText }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
    /// <summary>
    /// Returns null when the property is missing or is not a date the JSON reader can parse.
    /// </summary>
    private static DateTime? GetDate(JsonElement element, string property) => element.TryGetProperty(property, out var v) && v.TryGetDateTime(out var d) ? d : null;
    /// <summary>
    /// A missing or non-Int32 property reads as 0, which callers treat as unknown or absent.
    /// </summary>
    private static int GetInt(JsonElement element, string property) => element.TryGetProperty(property, out var v) && v.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// Maps a loader name case-insensitively to the CurseForge filter value. Null, empty or unknown
    /// names give 0, meaning no filter.
    /// </summary>
    private static int LoaderType(string loader) => loader?.ToLowerInvariant() switch { "forge" => 1, "fabric" => 4, "quilt" => 5, "neoforge" => 6, _ => 0 };
    /// <summary>
    /// A missing property, or a value that is not a string (numbers included), reads as an empty
    /// string, so callers test for blank values rather than for null.
    /// </summary>
    private static string Get(JsonElement element, string property) => element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
