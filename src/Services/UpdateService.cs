/*
 * Checks for a newer launcher release and downloads its setup installer. CheckAsync picks a
 * channel from the update-source setting. The Official setting uses the site's JSON endpoint and
 * falls back to GitHub when that fails. Every other setting reads the GitHub release-page redirect
 * first and the GitHub REST API second. A channel returns an UpdateInfo only when its version
 * parses as higher than the running one, and null otherwise. DownloadInstallerAsync takes that
 * UpdateInfo, reuses a cached file when its size and hash match, and otherwise tries the mirrored,
 * primary and alternative URLs in turn until one downloads and verifies.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MicLauncher.Services;

/// <summary>
/// 启动器自身更新：
/// 1) 查询官网或 GitHub 上 MicLauncher 的最新 Release 与版本号（可选镜像）；
/// 2) 下载新版 Setup 安装包，并在提供时做 SHA-256 完整性校验；
/// 3) 多个下载源依次重试，并可清理未下完的残片。
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Owner and Repo build every release-page, download and API address below, so a repository
    /// move means changing only these two constants.
    /// </summary>
    private const string Owner = "MelleVik";
    private const string Repo = "MicLauncher";
    /// <summary>
    /// REST endpoint for the newest published release; Parse reads its tag_name, body, html_url and
    /// assets fields.
    /// </summary>
    private const string LatestApi = "https://api.github.com/repos/" + Owner + "/" + Repo + "/releases/latest";
    private const string OfficialSiteUrl = "https://www.miclauncher.example";
    /// <summary>
    /// Endpoint of the official channel; ParseOfficial expects a JSON object with ok, version, tag,
    /// notes, page_url and assets fields.
    /// </summary>
    private const string OfficialLatestApi = OfficialSiteUrl + "/api/latest.php";

    /// <summary>
    /// Settings are read through this on every property access and never cached, so UseMirror,
    /// UseOfficial and MirrorPrefix follow changes made while this instance lives.
    /// </summary>
    private readonly ConfigService _config;

    public UpdateService(ConfigService config)
    {
        _config = config;
    }

    public string CurrentVersion => AppInfo.Version;

    /// <summary>用户是否选择了「镜像源」。</summary>
    private bool UseMirror => string.Equals(_config.Settings.UpdateSource, "Mirror", StringComparison.OrdinalIgnoreCase);

    /// <summary>用户是否选择了「官网源」。</summary>
    private bool UseOfficial => string.Equals(_config.Settings.UpdateSource, "Official", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Normalises the mirror setting to end in exactly one slash so it can be glued in front of a
    /// full URL; for example "  X//  " becomes "X/". An empty or missing setting gives "", which
    /// every caller treats as no mirror.
    /// </summary>
    private string MirrorPrefix
    {
        get
        {
            var m = _config.Settings.UpdateMirror?.Trim() ?? "";
            return m.Length == 0 ? "" : m.TrimEnd('/') + "/";
        }
    }

    /// <summary>
    /// The whole original URL is appended to the mirror prefix, and only when the mirror source is
    /// chosen and a prefix exists; otherwise the URL passes through unchanged.
    /// </summary>
    private string Map(string url) => UseMirror && MirrorPrefix.Length > 0 ? MirrorPrefix + url : url;

    /// <summary>检查是否有更新；有则返回 UpdateInfo，否则返回 null。</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Any failure of the official channel other than cancellation is logged and handed to the
        // fallback, which tries the mirror and GitHub regardless of the setting; cancellation is
        // rethrown so the caller stops at once.
        if (UseOfficial)
        {
            try
            {
                return await CheckViaOfficialAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn("官网更新通道失败，回退 GitHub", ex);
                return await CheckViaGitHubFallbackAsync(ct).ConfigureAwait(false);
            }
        }

        // Every setting other than Official lands here, including an unrecognised one; the mirror
        // choice is applied inside through UseMirror.
        return await CheckViaGitHubAsync(ct).ConfigureAwait(false);
    }

    /// <summary>GitHub 通道：先走 releases/latest 重定向解析（最快），再走 API。</summary>
    private async Task<UpdateInfo?> CheckViaGitHubAsync(CancellationToken ct)
    {
        // The redirect is tried first: a resolved tag that is not newer returns null without
        // touching the rate-limited API. A newer tag whose installer HEAD fails, or no tag at all,
        // falls through to the API.
        var tag = await ResolveLatestTagAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(tag))
        {
            // Tags carry a leading v, so "v1.4.0" becomes "1.4.0" before Version parsing.
            var ver = tag.TrimStart('v', 'V');
            if (!IsNewer(ver))
                return null;

            var info = await BuildInfoFromTagAsync(tag, ver, ct).ConfigureAwait(false);
            if (info is not null)
                return info;
        }

        return await CheckViaApiAsync(ct).ConfigureAwait(false);
    }

    /// <summary>GitHub 回退通道：无论更新源设置如何都尝试镜像与 GitHub 官方源，用于官网不可达时兜底。</summary>
    private async Task<UpdateInfo?> CheckViaGitHubFallbackAsync(CancellationToken ct)
    {
        try
        {
            // Unlike CheckViaGitHubAsync, this includes the mirror whenever one is configured,
            // even though the source setting is Official here.
            var tag = await ResolveLatestTagAsync(ct, includeMirror: true).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(tag))
            {
                var ver = tag.TrimStart('v', 'V');
                if (!IsNewer(ver))
                    return null;

                var info = await BuildInfoFromTagAsync(tag, ver, ct).ConfigureAwait(false);
                if (info is not null)
                    return info;
            }

            return await CheckViaApiAsync(ct, includeMirror: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("GitHub 回退通道也失败", ex);
            // Reaching this means both channels failed, so the caller gets one exception whose
            // message carries the inner cause's text.
            throw new InvalidOperationException("官网与 GitHub 更新通道都无法连接，请检查网络后重试。\n" + ex.Message, ex);
        }
    }

    /// <summary>
    /// 读取 releases/latest 的 302 跳转解析最新 tag，不依赖 api.github.com。
    /// </summary>
    private async Task<string?> ResolveLatestTagAsync(CancellationToken ct, bool? includeMirror = null)
    {
        // The page is requested without following redirects so its Location header can be read;
        // when the mirror is used, its address is tried first.
        const string target = "https://github.com/" + Owner + "/" + Repo + "/releases/latest";
        var urls = new List<string>();
        if ((includeMirror ?? UseMirror) && MirrorPrefix.Length > 0)
            urls.Add(MirrorPrefix + target);
        urls.Add(target);

        // Distinct keeps first-seen order, so the mirror stays ahead of the direct address.
        foreach (var url in urls.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var resp = await NoRedirectClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                var loc = resp.Headers.Location;
                if (loc is null)
                    continue;

                // A relative Location is resolved against the requested URL, and the last path
                // segment is taken as the tag, so a redirect ending in /releases/tag/v2.1.0 yields
                // "v2.1.0". Only segments starting with a lowercase v are accepted; anything else
                // moves on to the next URL.
                var abs = loc.IsAbsoluteUri ? loc.AbsoluteUri : new Uri(new Uri(url), loc).AbsoluteUri;
                var tag = abs.TrimEnd('/').Split('/').LastOrDefault();
                if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith('v'))
                    return tag;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation while the caller's token is still live comes from the client's
                // own timeout, so it is logged and the next URL is tried; a real cancellation is
                // rethrown below.
                Log.Warn("解析最新版本超时：" + url, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn("解析最新版本失败：" + url, ex);
            }
        }

        // Null sends the caller on to the API channel.
        return null;
    }

    /// <summary>用 tag 构造更新信息（Setup 安装包下载地址符合 Release 资产命名约定）。</summary>
    private async Task<UpdateInfo?> BuildInfoFromTagAsync(string tag, string version, CancellationToken ct)
    {
        // The asset name is built from the version rather than looked up, so a release whose
        // installer is named differently makes the HEAD below fail.
        var name = "MicLauncher-Setup-" + version + "-x64.exe";
        var url = $"https://github.com/{Owner}/{Repo}/releases/download/{tag}/{name}";

        long size = 0;
        try
        {
            // HEAD confirms the installer exists and reads its length without downloading it; it
            // goes through Map so the mirror is used when selected.
            using var request = new HttpRequestMessage(HttpMethod.Head, Map(url));
            using var resp = await HttpService.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            // A failure status means the guessed asset is absent, and null makes the caller fall
            // back to the API.
            if (!resp.IsSuccessStatusCode)
                return null;
            // A missing Content-Length leaves size 0, which later disables the cached-file
            // shortcut and percentage progress.
            size = resp.Content.Headers.ContentLength ?? 0;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout or other error here only loses the size: unlike a failure status, the info
            // is still returned below with size 0.
            Log.Warn("获取更新包大小超时", null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("获取更新包大小失败", ex);
        }

        var page = $"https://github.com/{Owner}/{Repo}/releases/tag/{tag}";
        // Notes stay empty because this path never fetches release text, and with no hash known
        // the download runs unverified.
        return new UpdateInfo(version, tag, "", page, new[] { new UpdateAsset(name, url, size, null, null) });
    }

    /// <summary>官网通道更新检查。没有新版本返回 null，失败抛出异常。</summary>
    private async Task<UpdateInfo?> CheckViaOfficialAsync(CancellationToken ct)
    {
        try
        {
            // Network errors, JSON errors and any exception from ParseOfficial are all wrapped
            // below, which is what lets CheckAsync fall back.
            var json = await HttpService.GetRawAsync(OfficialLatestApi, null, ct).ConfigureAwait(false);
            var info = ParseOfficial(json);
            if (info is null)
                return null;

            // A reply with ok set to false or no version counts as no update, not as a failure.
            return IsNewer(info.Version) ? info : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("检查更新失败：" + OfficialLatestApi, ex);
            throw new InvalidOperationException("无法连接到官网更新服务器（miclauncher.example）。可在设置里切换到 GitHub 源后重试。\n" + ex.Message, ex);
        }
    }

    /// <summary>
    /// Missing string fields become "", a missing tag becomes "v" plus the version, and a missing
    /// or non-integer size becomes 0.
    /// </summary>
    private static UpdateInfo? ParseOfficial(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
            return null;

        var version = root.TryGetProperty("version", out var ver) ? ver.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(version))
            return null;

        var tag = root.TryGetProperty("tag", out var tagEl) ? tagEl.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(tag))
            tag = "v" + version;

        var notes = root.TryGetProperty("notes", out var notesEl) ? notesEl.GetString() ?? "" : "";
        var page = root.TryGetProperty("page_url", out var pageEl) ? pageEl.GetString() ?? "" : "";

        var assets = new List<UpdateAsset>();
        // Assets lacking a name or url are skipped, so the list can end up empty.
        if (root.TryGetProperty("assets", out var assetsEl) && assetsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in assetsEl.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                var url = item.TryGetProperty("url", out var urlEl) ? urlEl.GetString() ?? "" : "";
                var size = item.TryGetProperty("size", out var sizeEl) && sizeEl.TryGetInt64(out var s) ? s : 0L;
                var sha = item.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() ?? "" : "";

                // 备选下载地址：支持 urls 数组（字符串或 {url} 对象），首选仍用 url。
                var alts = new List<string>();
                if (item.TryGetProperty("urls", out var urlsEl) && urlsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var u in urlsEl.EnumerateArray())
                    {
                        var raw = u.ValueKind == JsonValueKind.String
                            ? u.GetString()
                            : u.TryGetProperty("url", out var urlEl2) ? urlEl2.GetString() : null;
                        // Blank entries, entries equal to the primary url, and repeats are skipped
                        // case-insensitively; for example [a, A, u] with u as the primary keeps
                        // only a.
                        if (!string.IsNullOrWhiteSpace(raw) &&
                            !string.Equals(raw, url, StringComparison.OrdinalIgnoreCase) &&
                            !alts.Contains(raw, StringComparer.OrdinalIgnoreCase))
                        {
                            alts.Add(raw);
                        }
                    }
                }

                // An empty alternative list and a blank sha256 are both stored as null.
                if (name.Length > 0 && url.Length > 0)
                    assets.Add(new UpdateAsset(name, url, size, alts.Count > 0 ? alts : null, string.IsNullOrWhiteSpace(sha) ? null : sha));
            }
        }

        return new UpdateInfo(version, tag, notes, page, assets);
    }

    /// <summary>GitHub API 通道（备选）。</summary>
    private async Task<UpdateInfo?> CheckViaApiAsync(CancellationToken ct, bool? includeMirror = null)
    {
        // A null includeMirror follows the user's setting, while the fallback passes true to try
        // the mirror regardless.
        var urls = new List<string>();
        if ((includeMirror ?? UseMirror) && MirrorPrefix.Length > 0)
            urls.Add(MirrorPrefix + LatestApi);
        urls.Add(LatestApi);

        Exception? last = null;
        foreach (var url in urls.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var json = await HttpService.GetRawAsync(url, null, ct).ConfigureAwait(false);
                // A reply without a tag marks a bad source and the next URL is tried; the first
                // usable reply decides, so an up-to-date result returns null without asking the
                // remaining sources.
                var info = Parse(json);
                if (info is null)
                    continue;

                return IsNewer(info.Version) ? info : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ApiException apiEx) when (apiEx.StatusCode == HttpStatusCode.Forbidden)
            {
                // API 被限流：记下来，继续尝试其他源，最终给出限流提示。
                last = new InvalidOperationException("GitHub 接口触发限流（未登录请求每小时 60 次）。请稍后再试，或把更新源切换成镜像。", apiEx);
                Log.Warn("检查更新被限流：" + url, apiEx);
            }
            catch (Exception ex)
            {
                last = ex;
                Log.Warn("检查更新失败：" + url, ex);
            }
        }

        // This is reached only when no source gave a parsable reply. The inner exception is the
        // last failure, or null when every source answered without a tag, and the hint follows the
        // user's setting rather than includeMirror.
        throw new InvalidOperationException(
            "无法连接到更新服务器。" +
            (UseMirror ? "镜像不可用时可切换到 GitHub 官方源。" : "可在设置里切换到镜像源后重试。") +
            (last is null ? "" : "\n" + last.Message), last);
    }

    /// <summary>
    /// 下载更新包到缓存目录并返回其路径。支持 SHA-256 校验与镜像回退。
    /// </summary>
    public async Task<string> DownloadInstallerAsync(
        UpdateInfo info,
        IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Without an installer asset there is nothing to fetch, so the user is pointed to the
        // releases page.
        var asset = info.Installer ?? throw new InvalidOperationException("该版本没有提供 Setup 安装包，可在 Releases 页面手动下载。");

        // Installers sit in the cache's updates folder under the asset name, so a repeat call for
        // the same version finds the earlier file.
        var updates = Path.Combine(ConfigService.CacheDirectory, "updates");
        Directory.CreateDirectory(updates);

        var target = Path.Combine(updates, asset.Name);
        // A cached file is reused only when the expected size is known: with Size 0, an existing
        // file is always downloaded again.
        if (File.Exists(target) && asset.Size > 0 && new FileInfo(target).Length == asset.Size)
        {
            // 已缓存且大小匹配；若有 SHA-256 也校验一次，不匹配就重新下载。
            if (string.IsNullOrWhiteSpace(asset.Sha256) || VerifySha256(target, asset.Sha256))
            {
                Log.Info("更新包已存在，直接使用：" + target);
                return target;
            }

            Log.Warn("已下载的更新包 SHA-256 不匹配，删除后重新下载。", null);
            // Deletion errors are ignored; the download below writes to the same path.
            try { File.Delete(target); } catch { }
        }

        long total = asset.Size;
        long done = 0;

        // Sources are tried in this order: the mirrored primary URL (only with the mirror
        // setting), then the primary URL, then any alternatives. Distinct drops repeats and keeps
        // that order.
        var urls = new List<string>();
        if (UseMirror && MirrorPrefix.Length > 0)
            urls.Add(MirrorPrefix + asset.Url);
        urls.Add(asset.Url);
        if (asset.AltUrls is { Count: > 0 })
            urls.AddRange(asset.AltUrls);

        Exception? last = null;
        foreach (var url in urls.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each source starts counting from zero, so bytes of a failed source are not added in.
            done = 0;
            try
            {
                await HttpService.DownloadFileAsync(url, target, bytes =>
                {
                    // Interlocked.Add returns the new running total, which feeds every field of
                    // the report.
                    var cur = Interlocked.Add(ref done, bytes);
                    // With the total known, 5 MB of 10 MB reports "5.0 / 10.0 MB" and Fraction
                    // 0.5, clamped at 1.0 if more arrives. With total 0, only the byte count is
                    // shown and Fraction stays at 0.5.
                    progress?.Report(new InstallProgress
                    {
                        Stage = "下载更新",
                        Detail = total > 0
                            ? $"{cur / 1024.0 / 1024.0:0.0} / {total / 1024.0 / 1024.0:0.0} MB"
                            : $"{cur / 1024.0 / 1024.0:0.0} MB",
                        Fraction = total > 0 ? Math.Min(1.0, cur / (double)total) : 0.5,
                        BytesDone = cur,
                        BytesTotal = total,
                    });
                }, ct, total: total).ConfigureAwait(false);

                // 下载完成后校验 SHA-256（若提供）
                if (!string.IsNullOrWhiteSpace(asset.Sha256) && !VerifySha256(target, asset.Sha256))
                {
                    // The bad file is removed, and the IOException is caught below like any other
                    // failure, so the next source is tried.
                    try { File.Delete(target); } catch { }
                    throw new IOException("SHA-256 校验失败，已删除下载的文件");
                }

                // Clearing last marks success; without it, an earlier source's error would still
                // be thrown after a later source succeeded.
                last = null;
                break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation abandons all remaining sources at once.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                Log.Warn("下载更新包失败，换下一个源重试：" + url, ex);
            }
        }

        // Success clears last before breaking, so non-null here means every source failed.
        if (last is not null)
            throw new InvalidOperationException("下载更新包失败：" + last.Message, last);

        return target;
    }

    /// <summary>清理未下完的更新包残片（*.part）。</summary>
    public void CleanupPartial()
    {
        try
        {
            var dir = Path.Combine(ConfigService.CacheDirectory, "updates");
            if (!Directory.Exists(dir))
                return;

            // Only the top level of the updates folder is searched, and each deletion error is
            // ignored so the remaining files are still tried.
            foreach (var f in Directory.EnumerateFiles(dir, "*.part"))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Errors reaching the folder are logged rather than thrown.
            Log.Warn("清理更新包残片失败", ex);
        }
    }

    /// <summary>
    /// The version is tag_name without a leading v or V, and a missing or blank tag gives null.
    /// Only a digest of the form "sha256:&lt;hex&gt;" yields a hash; any other form leaves the
    /// asset unverified.
    /// </summary>
    private static UpdateInfo? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var tag = root.TryGetProperty("tag_name", out var tagEl) ? tagEl.GetString() ?? "" : "";
        var version = tag.TrimStart('v', 'V');
        if (string.IsNullOrWhiteSpace(version))
            return null;

        var notes = root.TryGetProperty("body", out var notesEl) ? notesEl.GetString() ?? "" : "";
        var page = root.TryGetProperty("html_url", out var pageEl) ? pageEl.GetString() ?? "" : "";

        var assets = new List<UpdateAsset>();
        if (root.TryGetProperty("assets", out var assetsEl) && assetsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in assetsEl.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                var url = item.TryGetProperty("browser_download_url", out var urlEl) ? urlEl.GetString() ?? "" : "";
                var size = item.TryGetProperty("size", out var sizeEl) && sizeEl.TryGetInt64(out var s) ? s : 0;

                // GitHub 资产的 digest 可能是 "sha256:xxxxx" 形式
                var rawDigest = item.TryGetProperty("digest", out var digestEl) ? digestEl.GetString() ?? "" : "";
                var digest = rawDigest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                    ? rawDigest["sha256:".Length..].Trim()
                    : null;

                if (name.Length > 0 && url.Length > 0)
                    assets.Add(new UpdateAsset(name, url, size, null, string.IsNullOrWhiteSpace(digest) ? null : digest));
            }
        }

        return new UpdateInfo(version, tag, notes, page, assets);
    }

    /// <summary>流式计算 SHA-256 并与期望值比对。</summary>
    private static bool VerifySha256(string path, string expected)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // ToHexString gives uppercase hex, hence the case-insensitive comparison against the
            // trimmed expected value.
            var hash = SHA256.HashData(stream);
            var hex = Convert.ToHexString(hash);
            return hex.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // An unreadable file counts as a mismatch, which for a cached installer leads to its
            // deletion and a fresh download.
            Log.Warn("计算 SHA-256 失败：" + path, ex);
            return false;
        }
    }

    /// <summary>
    /// Parts are compared as numbers, so "1.10.0" is newer than "1.9.2". A remote value that fails
    /// to parse, such as one with a "-beta" suffix, is never newer. An unparsable local version
    /// makes any parsable remote count as newer.
    /// </summary>
    private static bool IsNewer(string remote)
    {
        if (!Version.TryParse(remote, out var r))
            return false;
        if (!Version.TryParse(AppInfo.Version, out var l))
            return true;
        return r > l;
    }

    /// <summary>
    /// Redirects are off so the releases/latest response keeps its Location header. Each probe has
    /// a 20-second connect limit and a 40-second overall limit, and the overall limit surfaces as
    /// the OperationCanceledException that ResolveLatestTagAsync handles.
    /// </summary>
    private static readonly HttpClient NoRedirectClient = new(new HttpService.HostRewriteHandler(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        AutomaticDecompression = DecompressionMethods.None,
    }))
    {
        Timeout = TimeSpan.FromSeconds(40),
    };
}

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
