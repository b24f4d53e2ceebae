/*
 * Keeps the launcher's settings as settings.json in the data root. The root is
 * %LOCALAPPDATA%\MicLauncher unless the MICLAUNCHER_HOME environment variable names another
 * folder; logs and caches live below it. Save writes a temporary file first and then replaces the
 * old one, so a crash while saving never leaves half a file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MicLauncher.Services;

public sealed class Settings
{
    public string GameDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    public bool GameDirectoryConfigured { get; set; }
    public string JavaPath { get; set; } = "";
    public string JvmArguments { get; set; } = "";
    public int MemoryMb { get; set; } = 4096;
    public int DownloadThreads { get; set; } = 16;
    /// <summary>Official（Mojang）或 BMCLAPI。</summary>
    public string DownloadSource { get; set; } = "Official";
    /// <summary>GitHub、Official 或 Mirror。</summary>
    public string UpdateSource { get; set; } = "GitHub";
    public string UpdateMirror { get; set; } = "";
    public bool HideAfterLaunch { get; set; }
    public int CloseLauncherDelaySeconds { get; set; } = 10;
    public string MsaProfile { get; set; } = "mic";
    public string MsaClientId { get; set; } = "";
    public string SelectedVersionId { get; set; } = "";
    public string SelectedAccountId { get; set; } = "";
    public List<Account> Accounts { get; set; } = new();
    public Dictionary<string, DateTime> LastPlayed { get; set; } = new();
    public Dictionary<string, List<string>> VersionResources { get; set; } = new();
    /// <summary>
    /// 外部主机的替换地址，键为主机名（如 api.modrinth.com），值为替换用的基址
    /// （如 http://127.0.0.1:8765）。为空时直接访问原主机。
    /// </summary>
    public Dictionary<string, string> HostOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ConfigService
{
    public static string RootDirectory { get; } = Environment.GetEnvironmentVariable("MICLAUNCHER_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MicLauncher");
    public static string LogDirectory => Path.Combine(RootDirectory, "logs");
    public static string CacheDirectory => Path.Combine(RootDirectory, "cache");
    static string FilePath => Path.Combine(RootDirectory, "settings.json");

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public Settings Settings { get; }

    public ConfigService()
    {
        Settings = Load();
        HttpService.HostOverrides = Settings.HostOverrides;
    }

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Options) ?? new Settings();
        }
        catch (Exception ex)
        {
            Log.Warn("读取设置失败，使用默认设置", ex);
        }
        return new Settings();
    }

    public void Save()
    {
        lock (Options)
        {
            Directory.CreateDirectory(RootDirectory);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Settings, Options));
            File.Move(temp, FilePath, true);
        }
    }
}
