/*
 * Small shared types: the app version, toast kinds, the dialog surface MainWindow offers, the
 * refresh hook of pages, the Microsoft sign-in client id profiles and the CurseForge key. No
 * client id or key is built in: they come from the settings or the environment.
 */
namespace MicLauncher.Services;

public static class AppInfo
{
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

public interface IDialogService
{
    Task<bool> ConfirmAsync(string title, string message, string primaryText = "确定", bool danger = false);
    Task ShowMessageAsync(string title, string message, string buttonText = "知道了");
    void Toast(string title, string message, ToastKind kind = ToastKind.Info);
}

/// <summary>页面每次被显示时刷新自己。</summary>
public interface IRefreshablePage
{
    Task OnShownAsync();
}

public sealed class ClientIdProfile
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string ClientId { get; init; } = "";
    /// <summary>需要用户自己填写 Client ID。</summary>
    public bool RequiresInput { get; init; }
    public bool ThirdParty { get; init; }
}

public static class ClientIdCatalog
{
    public static IReadOnlyList<ClientIdProfile> Profiles { get; private set; } = [];

    /// <summary>
    /// "mic" 是启动器自己的应用，ID 取自环境变量 MICLAUNCHER_MSA_CLIENT_ID；"custom" 由用户填写。
    /// </summary>
    public static void Load()
    {
        Profiles =
        [
            new ClientIdProfile { Key = "mic", Name = "MicLauncher", ClientId = Environment.GetEnvironmentVariable("MICLAUNCHER_MSA_CLIENT_ID") ?? "" },
            new ClientIdProfile { Key = "custom", Name = "自定义", RequiresInput = true, ThirdParty = true },
        ];
    }

    public static ClientIdProfile? FindByKey(string key) =>
        Profiles.FirstOrDefault(x => x.Key.Equals(key ?? "", StringComparison.OrdinalIgnoreCase));

    public static ClientIdProfile? FindByClientId(string clientId) =>
        string.IsNullOrWhiteSpace(clientId) ? null : Profiles.FirstOrDefault(x => x.ClientId.Equals(clientId, StringComparison.OrdinalIgnoreCase));
}

public static class CurseForgeCredentials
{
    /// <summary>取自环境变量 CURSEFORGE_API_KEY，未设置时为空。</summary>
    public static string ApiKey => Environment.GetEnvironmentVariable("CURSEFORGE_API_KEY") ?? "";
}
