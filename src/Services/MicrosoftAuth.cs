/*
 * Defines the data used by Microsoft sign-in: the device-code response read from JSON, the
 * resulting account details, and an exception for an expired sign-in.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MicLauncher.Models;

namespace MicLauncher.Services;

public sealed class DeviceCodeInfo
{
    /// <summary>
    /// JsonPropertyName maps the snake_case fields of the device-code response onto these
    /// properties.
    /// </summary>
    [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
    [JsonPropertyName("device_code")] public string DeviceCode { get; set; } = "";
    [JsonPropertyName("verification_uri")] public string VerificationUri { get; set; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    /// <summary>
    /// Defaults to 5 when the response omits the field.
    /// </summary>
    [JsonPropertyName("interval")] public int Interval { get; set; } = 5;
    [JsonPropertyName("message")] public string Message { get; set; } = "";
}

public sealed class MicrosoftAuthResult
{
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string SkinUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Xuid { get; set; } = "";
    public long ExpiresAt { get; set; }
}

/// <summary>
/// Uses a primary constructor and carries only a message.
/// </summary>
public sealed class AuthenticationExpiredException(string message) : Exception(message);

/// <summary>
/// Microsoft device-code sign-in followed by the Xbox Live, XSTS and Minecraft services, ending in
/// the player's profile. The client id comes from the settings; nothing is built in.
/// </summary>
public static class MicrosoftAuth
{
    private const string Scope = "XboxLive.signin offline_access";
    private const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";

    public static async Task<DeviceCodeInfo> RequestDeviceCodeAsync(string clientId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException("没有可用的 Client ID，请先在设置里填写。");
        using var response = await HttpService.Client.PostAsync("https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = clientId, ["scope"] = Scope }), ct);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<DeviceCodeInfo>(ct))!;
    }

    /// <summary>轮询直到用户在浏览器里完成登录，然后换取 Minecraft 令牌与档案。</summary>
    public static async Task<MicrosoftAuthResult> WaitForSignInAsync(string clientId, DeviceCodeInfo code, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn > 0 ? code.ExpiresIn : 900);
        while (true)
        {
            using var doc = await PostTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code", ["client_id"] = clientId, ["device_code"] = code.DeviceCode,
            }, ct);
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            if (error is null) return await CompleteAsync(clientId, doc.RootElement, ct);
            if (error == "expired_token" || DateTime.UtcNow > deadline) throw new AuthenticationExpiredException("登录已过期，请重新开始。");
            if (error != "authorization_pending" && error != "slow_down") throw new InvalidOperationException("微软登录失败：" + error);
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, code.Interval)), ct);
        }
    }

    private static async Task<JsonDocument> PostTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await HttpService.Client.PostAsync(TokenUrl, new FormUrlEncodedContent(form), ct);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    private static async Task<JsonElement> PostJsonAsync(string url, object body, CancellationToken ct)
    {
        using var response = await HttpService.Client.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"), ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"登录服务返回 {(int)response.StatusCode}：{url}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    private static async Task<MicrosoftAuthResult> CompleteAsync(string clientId, JsonElement msa, CancellationToken ct)
    {
        var xbl = await PostJsonAsync("https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + msa.GetProperty("access_token").GetString() },
            RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT",
        }, ct);
        var xsts = await PostJsonAsync("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xbl.GetProperty("Token").GetString() } },
            RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT",
        }, ct);
        var claims = xsts.GetProperty("DisplayClaims").GetProperty("xui")[0];
        var login = await PostJsonAsync("https://api.minecraftservices.com/authentication/login_with_xbox",
            new { identityToken = $"XBL3.0 x={claims.GetProperty("uhs").GetString()};{xsts.GetProperty("Token").GetString()}" }, ct);
        var accessToken = login.GetProperty("access_token").GetString() ?? "";
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await HttpService.Client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("该微软账户没有 Minecraft 档案。");
        using var profile = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var skin = profile.RootElement.TryGetProperty("skins", out var skins)
            ? skins.EnumerateArray().FirstOrDefault(x => x.TryGetProperty("state", out var s) && s.GetString() == "ACTIVE") : default;
        return new MicrosoftAuthResult
        {
            Name = profile.RootElement.GetProperty("name").GetString() ?? "",
            Uuid = profile.RootElement.GetProperty("id").GetString() ?? "",
            AccessToken = accessToken,
            RefreshToken = msa.TryGetProperty("refresh_token", out var r) ? r.GetString() ?? "" : "",
            SkinUrl = skin.ValueKind == JsonValueKind.Object ? skin.GetProperty("url").GetString() ?? "" : "",
            ClientId = clientId,
            Xuid = claims.TryGetProperty("xid", out var xid) ? xid.GetString() ?? "" : "",
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (login.TryGetProperty("expires_in", out var exp) ? exp.GetInt64() : 86400),
        };
    }
}
