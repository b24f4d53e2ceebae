/*
 * Resolves a relative path against a version folder, rejecting any result outside it, and declares
 * data types for install progress, resource change results and a resolved game version.
 */
using System.IO;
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
