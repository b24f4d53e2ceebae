/*
 * Installs a game version into the game directory: the version JSON (and its inheritsFrom parent)
 * from the version manifest, the client jar, the libraries that the rules allow, the asset index
 * and the assets. Files come from Mojang's hosts, or from BMCLAPI when Settings.DownloadSource says
 * so, with Settings.DownloadThreads downloads at a time, and each is checked against its sha1.
 * ResolveAsync merges a version with its parent into the ResolvedVersion that launching uses.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MicLauncher.Services;

public sealed class InstallService(ConfigService config)
{
    private const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    private Settings Settings => config.Settings;
    private string Root => Settings.GameDirectory;

    /// <summary>BMCLAPI 源时把 Mojang 的地址换成镜像地址。</summary>
    private string Map(string url)
    {
        if (Settings.DownloadSource != "BMCLAPI") return url;
        const string mirror = "https://bmclapi2.bangbang93.com";
        return url
            .Replace("https://piston-meta.mojang.com", mirror).Replace("https://piston-data.mojang.com", mirror)
            .Replace("https://launchermeta.mojang.com", mirror).Replace("https://launcher.mojang.com", mirror)
            .Replace("https://resources.download.minecraft.net", mirror + "/assets")
            .Replace("https://libraries.minecraft.net", mirror + "/maven");
    }

    public async Task<List<VersionSummary>> GetManifestAsync(CancellationToken ct = default) =>
        (await HttpService.GetJsonAsync<VersionManifest>(Map(ManifestUrl), ct).ConfigureAwait(false)).Versions;

    public Task<ResolvedVersion> ResolveAsync(InstalledVersion version) => ResolveAsync(version.Id);

    public async Task<ResolvedVersion> ResolveAsync(string id)
    {
        var dir = Path.Combine(Root, "versions", id);
        var json = JsonSerializer.Deserialize<VersionJson>(await File.ReadAllTextAsync(Path.Combine(dir, id + ".json")))
                   ?? throw new InvalidDataException("版本 JSON 为空：" + id);
        var resolved = json.InheritsFrom is { Length: > 0 } parentId ? await ResolveAsync(parentId) : new ResolvedVersion();
        resolved.Id = id;
        resolved.VersionDirectory = dir;
        resolved.InheritsFrom = json.InheritsFrom;
        resolved.Type = json.Type ?? resolved.Type;
        resolved.MainClass = json.MainClass ?? resolved.MainClass;
        if (json.Downloads?.GetValueOrDefault("client") is { } client || json.InheritsFrom is null)
        {
            resolved.JarId = json.Jar ?? id;
            resolved.ClientDownload = json.Downloads?.GetValueOrDefault("client");
        }
        resolved.ClientJar = Path.Combine(Root, "versions", resolved.JarId, resolved.JarId + ".jar");
        resolved.AssetIndex = json.AssetIndex ?? resolved.AssetIndex;
        resolved.AssetsId = json.AssetIndex?.Id ?? json.Assets ?? resolved.AssetsId;
        // The child's libraries come first, so a loader's newer copy of a library wins.
        resolved.Libraries = (json.Libraries ?? []).Where(x => RuleEvaluator.IsAllowed(x.Rules)).Concat(resolved.Libraries).ToList();
        resolved.GameArguments.AddRange(json.Arguments?.Game ?? []);
        resolved.JvmArguments.AddRange(json.Arguments?.Jvm ?? []);
        resolved.MinecraftArguments = json.MinecraftArguments ?? resolved.MinecraftArguments;
        if (json.Logging?.GetValueOrDefault("client") is { } logging)
        {
            resolved.Logging = logging;
            resolved.LoggingPath = Path.Combine(Root, "assets", "log_configs", logging.File?.Id ?? "client.xml");
        }
        if (json.ReleaseTime != default) resolved.ReleaseTime = json.ReleaseTime;
        if (json.JavaVersion?.MajorVersion > 0) resolved.JavaMajor = json.JavaVersion.MajorVersion;
        return resolved;
    }

    public async Task InstallAsync(InstalledVersion version, Action<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        progress?.Invoke(new InstallProgress { Stage = "获取版本信息", Detail = version.Id });
        List<VersionSummary>? manifest = null;
        // The version and every parent it inherits from need their JSON before resolving.
        for (var id = version.Id; id is { Length: > 0 };)
        {
            var jsonPath = Path.Combine(Root, "versions", id, id + ".json");
            if (!File.Exists(jsonPath))
            {
                manifest ??= await GetManifestAsync(ct).ConfigureAwait(false);
                var entry = manifest.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("版本清单中没有 " + id);
                await DownloadCheckedAsync(Map(entry.Url), jsonPath, entry.Sha1, null, ct).ConfigureAwait(false);
            }
            id = JsonSerializer.Deserialize<VersionJson>(await File.ReadAllTextAsync(jsonPath, ct))?.InheritsFrom;
        }

        var resolved = await ResolveAsync(version.Id).ConfigureAwait(false);
        var files = new List<(string Url, string Path, string? Sha1, long Size)>();
        if (resolved.ClientDownload?.Url is { } jarUrl)
            files.Add((jarUrl, resolved.ClientJar, resolved.ClientDownload.Sha1, resolved.ClientDownload.Size));
        foreach (var library in resolved.Libraries)
        {
            if (library.Downloads?.Artifact is { Url.Length: > 0 } artifact)
                files.Add((artifact.Url, LibraryPath(artifact.Path ?? library.MavenPath()), artifact.Sha1, artifact.Size));
            else if (library.Downloads is null && library.Url is { Length: > 0 } repo)
                files.Add((repo.TrimEnd('/') + "/" + library.MavenPath(), LibraryPath(library.MavenPath()), null, 0));
            if (library.NativeClassifier is { } classifier && library.Downloads?.Classifiers?.GetValueOrDefault(classifier) is { Url: not null } native)
                files.Add((native.Url, LibraryPath(native.Path ?? library.MavenPath(classifier)), native.Sha1, native.Size));
        }
        if (resolved.Logging?.File?.Url is { } logUrl && resolved.LoggingPath is { } logPath)
            files.Add((logUrl, logPath, resolved.Logging.File.Sha1, resolved.Logging.File.Size));
        if (resolved.AssetIndex?.Url is { } indexUrl)
        {
            var indexPath = Path.Combine(Root, "assets", "indexes", resolved.AssetsId + ".json");
            await DownloadCheckedAsync(Map(indexUrl), indexPath, resolved.AssetIndex.Sha1, null, ct).ConfigureAwait(false);
            using var index = JsonDocument.Parse(await File.ReadAllTextAsync(indexPath, ct));
            foreach (var asset in index.RootElement.GetProperty("objects").EnumerateObject())
            {
                var hash = asset.Value.GetProperty("hash").GetString()!;
                files.Add(($"https://resources.download.minecraft.net/{hash[..2]}/{hash}", Path.Combine(Root, "assets", "objects", hash[..2], hash),
                    hash, asset.Value.GetProperty("size").GetInt64()));
            }
        }

        var missing = files.DistinctBy(x => x.Path).Where(x => !Sha1Matches(x.Path, x.Sha1)).ToList();
        long total = missing.Sum(x => x.Size), done = 0, count = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await Parallel.ForEachAsync(missing, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Settings.DownloadThreads), CancellationToken = ct },
            async (file, token) =>
            {
                await DownloadCheckedAsync(Map(file.Url), file.Path, file.Sha1, n =>
                {
                    var now = Interlocked.Add(ref done, n);
                    progress?.Invoke(new InstallProgress
                    {
                        Stage = "下载游戏文件", Detail = $"{Interlocked.Read(ref count)} / {missing.Count}",
                        Fraction = total > 0 ? Math.Min(1, now / (double)total) : 0.5, BytesDone = now, BytesTotal = total,
                        BytesPerSecond = now / Math.Max(0.001, clock.Elapsed.TotalSeconds),
                    });
                }, token).ConfigureAwait(false);
                Interlocked.Increment(ref count);
            }).ConfigureAwait(false);
        progress?.Invoke(new InstallProgress { Stage = "安装完成", Detail = version.Id, Fraction = 1 });
        Log.Info($"已安装版本 {version.Id}，下载 {missing.Count} 个文件");
    }

    private string LibraryPath(string relative) => Path.Combine(Root, "libraries", relative);

    private static async Task DownloadCheckedAsync(string url, string path, string? sha1, Action<long>? progress, CancellationToken ct)
    {
        await HttpService.DownloadFileAsync(url, path, progress, ct).ConfigureAwait(false);
        if (!Sha1Matches(path, sha1))
        {
            File.Delete(path);
            throw new InvalidDataException("文件校验失败：" + url);
        }
    }

    /// <summary>文件存在，且没有给出 sha1 或 sha1 相符。</summary>
    public static bool Sha1Matches(string path, string? sha1)
    {
        if (!File.Exists(path)) return false;
        if (string.IsNullOrEmpty(sha1)) return true;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA1.HashData(stream)).Equals(sha1, StringComparison.OrdinalIgnoreCase);
    }
}
