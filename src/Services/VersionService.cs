/*
 * Resolves a relative path against a version folder, rejecting any result outside it, and declares
 * data types for install progress, resource change results and a resolved game version.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using MicLauncher.Models;

namespace MicLauncher.Services;

/// <summary>
/// 在版本根目录内解析相对路径；结果落在根目录之外（绝对路径或 .. 穿越）时返回 null。
/// </summary>
internal static class VersionResourcePaths
{
    /// <summary>
    /// Both paths are made absolute first, so ".." is collapsed before the check: root C:\v\1.20
    /// with "..\x" gives C:\v\x and null. An absolute relative such as D:\a replaces the root in
    /// Combine and is rejected too, and paths that make GetFullPath throw also give null.
    /// </summary>
    public static string? ResolveInside(string versionRoot, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
            return null;
        string full;
        try
        {
            full = Path.GetFullPath(versionRoot);
        }
        catch
        {
            return null;
        }

        // The trailing separator stops a sibling such as C:\v\1.20x from passing; it also makes
        // "." (the root itself) return null.
        var prefix = full.EndsWith(Path.DirectorySeparatorChar)
            ? full
            : full + Path.DirectorySeparatorChar;
        string target;
        try
        {
            target = Path.GetFullPath(Path.Combine(full, relative));
        }
        catch
        {
            return null;
        }
        return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? target : null;
    }
}

/// <summary>
/// UpdateService fills Fraction between 0 and 1 (0.5 when the size is unknown) and leaves
/// BytesTotal 0 when unknown.
/// </summary>
public sealed class InstallProgress
{
    public string Stage { get; init; } = "";
    public string Detail { get; init; } = "";
    public double Fraction { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public double BytesPerSecond { get; init; }
}

public sealed record ResourceSyncResult(IReadOnlyList<string> Added, IReadOnlyList<string> Removed);

public sealed record ResourceChangeResult(int Removed, int Added);

public sealed class ResolvedVersion
{
    public string Id { get; set; } = "";
    /// <summary>版本类型：release / snapshot / old_beta / old_alpha。</summary>
    public string Type { get; set; } = "release";
    public string MainClass { get; set; } = "";
    public string JarId { get; set; } = "";
    public string ClientJar { get; set; } = "";
    public DownloadInfo? ClientDownload { get; set; }
    public string AssetsId { get; set; } = "legacy";
    public AssetIndexInfo? AssetIndex { get; set; }
    public List<Library> Libraries { get; set; } = new();
    public List<VersionArgument> GameArguments { get; set; } = new();
    public List<VersionArgument> JvmArguments { get; set; } = new();
    /// <summary>旧版（1.12.2 及更早）使用的游戏参数模板，如 "--username ${auth_player_name} --version ${version_name} ...".</summary>
    public string? MinecraftArguments { get; set; }
    public LoggingClient? Logging { get; set; }
    public string? LoggingPath { get; set; }
    public string VersionDirectory { get; set; } = "";
    public string? InheritsFrom { get; set; }
    /// <summary>官方发布时间。</summary>
    public DateTime ReleaseTime { get; set; }
    /// <summary>所需的最低 Java 主版本，默认为 8。</summary>
    public int JavaMajor { get; set; } = 8;
}

/// <summary>
/// 游戏目录 versions/ 下的版本：列出、删除、导入整合包，以及版本内资源的增删（取消时回退）。
/// </summary>
public sealed class VersionService(ConfigService config)
{
    private string Root => config.Settings.GameDirectory;

    /// <summary>上次列出时因缺少或损坏版本 JSON 而被跳过的版本目录名。</summary>
    public IReadOnlyList<string> SkippedVersions { get; private set; } = [];

    public string VersionDirectory(string id) => Path.Combine(Root, "versions", id);

    public List<InstalledVersion> List()
    {
        var result = new List<InstalledVersion>();
        var skipped = new List<string>();
        var dir = Path.Combine(Root, "versions");
        foreach (var folder in Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).OrderBy(x => x) : Enumerable.Empty<string>())
        {
            var id = Path.GetFileName(folder);
            var json = Path.Combine(folder, id + ".json");
            try
            {
                var data = System.Text.Json.JsonSerializer.Deserialize<VersionJson>(File.ReadAllText(json))!;
                var jarId = data.Jar ?? data.InheritsFrom ?? id;
                var libraries = string.Join(" ", (data.Libraries ?? []).Select(x => x.Name)) + " " + data.MainClass;
                result.Add(new InstalledVersion
                {
                    Id = id,
                    DisplayName = id,
                    Type = data.Type ?? "release",
                    Loader = libraries.Contains("neoforged") ? "NeoForge" : libraries.Contains("minecraftforge") ? "Forge"
                        : libraries.Contains("quiltmc") ? "Quilt" : libraries.Contains("fabricmc") ? "Fabric" : "原版",
                    VersionJson = json,
                    SizeBytes = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length),
                    NeedsDownload = !File.Exists(Path.Combine(Root, "versions", jarId, jarId + ".jar")),
                });
            }
            catch
            {
                skipped.Add(id);
            }
        }
        SkippedVersions = skipped;
        return result;
    }

    public HashSet<string> SnapshotVersionDirectories()
    {
        var dir = Path.Combine(Root, "versions");
        return Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
    }

    /// <summary>删除 before 之后新建的版本目录，返回删除的个数。</summary>
    public int CleanupIncompleteVersions(HashSet<string> before)
    {
        var removed = 0;
        foreach (var dir in SnapshotVersionDirectories().Where(x => !before.Contains(x)))
        {
            try { Directory.Delete(dir, true); removed++; }
            catch (Exception ex) { Log.Warn("清理未完成的版本目录失败：" + dir, ex); }
        }
        return removed;
    }

    public async Task DeleteVersionAsync(string id)
    {
        var dir = VersionDirectory(id);
        await Task.Run(() => Directory.Delete(dir, true));
        config.Settings.VersionResources.Remove(id);
        config.Settings.LastPlayed.Remove(id);
        config.Save();
        Log.Info("已删除版本 " + id);
    }

    /// <summary>
    /// 把 .mrpack（modrinth.index.json）或 CurseForge .zip（manifest.json）整合包导入为独立版本：
    /// 新版本继承整合包的游戏版本，带 .mic-pack 标记，文件与 overrides 放进版本目录。
    /// 版本 JSON 最后写入，所以未完成的导入被列为不完整；重试同一整合包时沿用它未完成的目录，
    /// 已有的文件（给出 sha1 时校验相符）不再下载。
    /// </summary>
    public async Task<InstalledVersion> ImportModpackAsync(string packPath, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(packPath);
        var index = zip.GetEntry("modrinth.index.json") ?? zip.GetEntry("manifest.json")
                    ?? throw new InvalidDataException("不是可识别的整合包：缺少 modrinth.index.json 或 manifest.json。");
        using var doc = System.Text.Json.JsonDocument.Parse(index.Open());
        var root = doc.RootElement;
        var modrinth = index.Name == "modrinth.index.json";
        var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        var game = modrinth
            ? root.GetProperty("dependencies").GetProperty("minecraft").GetString()
            : root.GetProperty("minecraft").GetProperty("version").GetString();
        var id = string.Concat((name.Length > 0 ? name : Path.GetFileNameWithoutExtension(packPath)).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var unique = id;
        bool Unfinished(string folder) => !File.Exists(Path.Combine(folder, Path.GetFileName(folder) + ".json")) &&
                                          File.Exists(Path.Combine(folder, ".mic-pack")) &&
                                          File.ReadAllText(Path.Combine(folder, ".mic-pack")) == Path.GetFileName(packPath);
        for (var i = 2; Directory.Exists(VersionDirectory(unique)) && !Unfinished(VersionDirectory(unique)); i++) unique = $"{id}-{i}";
        var dir = VersionDirectory(unique);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, ".mic-pack"), Path.GetFileName(packPath));

        var files = root.TryGetProperty("files", out var f) ? f.EnumerateArray().ToList() : [];
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new InstallProgress { Stage = "下载整合包文件", Detail = $"{i + 1} / {files.Count}", Fraction = (i + 1.0) / (files.Count + 1) });
            if (modrinth)
            {
                if (files[i].TryGetProperty("env", out var env) && env.TryGetProperty("client", out var client) && client.GetString() == "unsupported")
                    continue;
                var target = VersionResourcePaths.ResolveInside(dir, files[i].GetProperty("path").GetString() ?? "")
                             ?? throw new InvalidDataException("整合包里的文件路径超出了版本目录。");
                var sha1 = files[i].TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("sha1", out var value) ? value.GetString() : null;
                if (InstallService.Sha1Matches(target, sha1)) continue;
                await HttpService.DownloadFileAsync(files[i].GetProperty("downloads")[0].GetString()!, target, null, ct);
                if (!InstallService.Sha1Matches(target, sha1))
                    throw new InvalidDataException("文件校验失败：" + target);
            }
            else
            {
                var url = $"https://api.curseforge.com/v1/mods/{files[i].GetProperty("projectID")}/files/{files[i].GetProperty("fileID")}/download-url";
                var data = await HttpService.GetRawAsync(url, new Dictionary<string, string> { ["x-api-key"] = CurseForgeCredentials.ApiKey }, ct);
                var download = System.Text.Json.JsonDocument.Parse(data).RootElement.GetProperty("data").GetString()!;
                var target = Path.Combine(dir, "mods", Path.GetFileName(new Uri(download).LocalPath));
                if (!File.Exists(target)) await HttpService.DownloadFileAsync(download, target, null, ct);
            }
        }

        // A .mrpack's client-overrides/ come after its overrides/, so they win.
        string[] overrideFolders = modrinth ? ["overrides/", "client-overrides/"]
            : [(root.TryGetProperty("overrides", out var o) ? o.GetString() : "overrides") + "/"];
        foreach (var overrides in overrideFolders)
        foreach (var entry in zip.Entries.Where(x => x.FullName.StartsWith(overrides) && x.Name.Length > 0))
        {
            ct.ThrowIfCancellationRequested();
            var target = VersionResourcePaths.ResolveInside(dir, entry.FullName[overrides.Length..]);
            if (target is null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
        File.WriteAllText(Path.Combine(dir, unique + ".json"),
            System.Text.Json.JsonSerializer.Serialize(new { id = unique, inheritsFrom = game, type = "release" }));
        progress?.Report(new InstallProgress { Stage = "整合包导入完成", Fraction = 1 });
        Log.Info($"已导入整合包 {packPath} 为版本 {unique}");
        return new InstalledVersion { Id = unique, DisplayName = unique, VersionJson = Path.Combine(dir, unique + ".json"), NeedsDownload = true };
    }

    /// <summary>
    /// 从版本目录删除 removed，把 added 从全局目录复制进来。删除的项先移入备份目录；
    /// 取消或出错时全部恢复到操作前，成功后删除备份。
    /// </summary>
    public async Task<ResourceChangeResult> ApplyVersionResourceChangesAsync(InstalledVersion version, IReadOnlyList<string> removed,
        IReadOnlyList<string> added, IReadOnlySet<string> kept, IProgress<string>? progress, CancellationToken ct)
    {
        var dir = VersionDirectory(version.Id);
        var backup = Path.Combine(dir, ".mic-backup-" + Guid.NewGuid().ToString("N"));
        var moved = new List<(string From, string To)>();
        var copied = new List<string>();
        try
        {
            foreach (var relative in removed)
            {
                ct.ThrowIfCancellationRequested();
                var source = VersionResourcePaths.ResolveInside(dir, relative);
                var target = VersionResourcePaths.ResolveInside(backup, relative);
                if (source is null || target is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (Directory.Exists(source)) Directory.Move(source, target);
                else if (File.Exists(source)) File.Move(source, target);
                else continue;
                moved.Add((source, target));
                progress?.Report(relative);
            }
            foreach (var relative in added)
            {
                ct.ThrowIfCancellationRequested();
                var source = VersionResourcePaths.ResolveInside(Root, relative);
                var target = VersionResourcePaths.ResolveInside(dir, relative);
                if (source is null || target is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (Directory.Exists(source)) await Task.Run(() => CopyDirectory(source, target), ct);
                else if (File.Exists(source)) await Task.Run(() => File.Copy(source, target, true), ct);
                else continue;
                copied.Add(target);
                progress?.Report(relative);
            }
        }
        catch
        {
            foreach (var target in copied)
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
                else File.Delete(target);
            }
            foreach (var (from, to) in moved)
            {
                if (Directory.Exists(to)) Directory.Move(to, from);
                else File.Move(to, from, true);
            }
            throw;
        }
        finally
        {
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
        }
        return new ResourceChangeResult(moved.Count, copied.Count);
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to, true);
        }
    }
}
