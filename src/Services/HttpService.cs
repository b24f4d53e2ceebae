/*
 * The one HttpClient the launcher shares. Every request passes HostRewriteHandler, which sends a
 * host named in Settings.HostOverrides to the address given there instead. Downloads go to a
 * .part file that is moved into place only when complete.
 */
using System.Net;
using System.Net.Http.Json;

namespace MicLauncher.Services;

/// <summary>服务器返回了失败状态码。</summary>
public sealed class ApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public static class HttpService
{
    /// <summary>由 ConfigService 载入设置时指向 Settings.HostOverrides。</summary>
    public static IDictionary<string, string> HostOverrides { get; set; } = new Dictionary<string, string>();

    public static HttpClient Client { get; } = new(new HostRewriteHandler(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(20),
    }))
    {
        Timeout = TimeSpan.FromMinutes(10),
        DefaultRequestHeaders = { { "User-Agent", "MicLauncher/" + AppInfo.Version } },
    };

    public static async Task<string> GetRawAsync(string url, IDictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (key, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(key, value);
        using var response = await Client.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, $"{(int)response.StatusCode} {url}: {body[..Math.Min(200, body.Length)]}");
        return body;
    }

    public static async Task<T> GetJsonAsync<T>(string url, CancellationToken ct = default)
    {
        using var response = await Client.GetAsync(url, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, $"{(int)response.StatusCode} {url}");
        return await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("空的 JSON 响应：" + url);
    }

    /// <summary>
    /// 下载到 path + ".part"，完成后替换 path。progress 收到每次写入的字节数；total 大于 0 时
    /// 检查下载的长度。
    /// </summary>
    public static async Task DownloadFileAsync(string url, string path, Action<long>? progress = null, CancellationToken ct = default, long total = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var part = path + ".part";
        using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode)
                throw new ApiException(response.StatusCode, $"{(int)response.StatusCode} {url}");
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                progress?.Invoke(read);
            }
        }
        if (total > 0 && new FileInfo(part).Length != total)
        {
            File.Delete(part);
            throw new IOException($"下载的文件大小不符：{url}");
        }
        File.Move(part, path, true);
    }

    /// <summary>把 HostOverrides 里列出的主机改写为其替换地址。</summary>
    public sealed class HostRewriteHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri is { IsAbsoluteUri: true } uri && HostOverrides.TryGetValue(uri.Host, out var target))
                request.RequestUri = new Uri(target.TrimEnd('/') + uri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
