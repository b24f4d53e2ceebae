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
