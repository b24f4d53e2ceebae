/*
 * The state every page shares, created once in App(): settings, the services and the lists the
 * pages show. Selection changes are saved at once and announced through PropertyChanged with the
 * property's name; account list changes raise AccountsChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MicLauncher.Services;

public sealed class AppState : INotifyPropertyChanged
{
    private JavaInfo? _currentJava;
    private string? _listedDirectory;

    public AppState()
    {
        Config = new ConfigService();
        Updates = new UpdateService(Config);
        Versions = new VersionService(Config);
        Installer = new InstallService(Config);
        Launch = new LaunchService(Config, Java, Installer, Versions);
    }

    public ConfigService Config { get; }
    public Settings Settings => Config.Settings;
    public TaskCenter Tasks { get; } = new();
    public JavaService Java { get; } = new();
    public UpdateService Updates { get; }
    public VersionService Versions { get; }
    public InstallService Installer { get; }
    public LaunchService Launch { get; }
    public SkinService Skins { get; } = new();
    public ObservableCollection<InstalledVersion> InstalledVersions { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? AccountsChanged;

    public JavaInfo? CurrentJava
    {
        get => _currentJava;
        private set { _currentJava = value; Raise(); }
    }

    public Account? SelectedAccount
    {
        get => Settings.Accounts.FirstOrDefault(x => x.Id == Settings.SelectedAccountId) ?? Settings.Accounts.FirstOrDefault();
        set { Settings.SelectedAccountId = value?.Id ?? ""; Config.Save(); Raise(); }
    }

    /// <summary>可以直接启动的账户：离线账户，或令牌未过期的微软账户。</summary>
    public Account? PlayableAccount => SelectedAccount is { } a && (!a.IsMicrosoft || a.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ? a : null;

    public InstalledVersion? SelectedVersion
    {
        get => InstalledVersions.FirstOrDefault(x => x.Id == Settings.SelectedVersionId) ?? InstalledVersions.FirstOrDefault();
        set { Settings.SelectedVersionId = value?.Id ?? ""; Config.Save(); Raise(); }
    }

    public async Task InitializeAsync()
    {
        await RefreshVersionsAsync(false);
        await ScanJavaAsync();
        foreach (var account in Settings.Accounts.ToList())
            _ = Skins.LoadAvatarAsync(account);
    }

    public async Task RefreshVersionsAsync(bool force)
    {
        if (!force && InstalledVersions.Count > 0 && _listedDirectory == Settings.GameDirectory) return;
        Apply(await Task.Run(Versions.List));
    }

    public void RefreshVersions() => Apply(Versions.List());

    private void Apply(List<InstalledVersion> list)
    {
        _listedDirectory = Settings.GameDirectory;
        InstalledVersions.Clear();
        foreach (var v in list) InstalledVersions.Add(v);
        Raise(nameof(SelectedVersion));
    }

    /// <summary>重新扫描 Java，并把当前选用的运行时记为 CurrentJava。</summary>
    public async Task ScanJavaAsync()
    {
        await Java.ScanAsync(Settings.JavaPath, Settings.GameDirectory);
        CurrentJava = Java.ChooseBest(21, Settings.JavaPath);
    }

    public void RecordLaunch(InstalledVersion version)
    {
        Settings.LastPlayed[version.Id] = DateTime.UtcNow;
        Settings.SelectedVersionId = version.Id;
        Config.Save();
    }

    /// <summary>添加离线账户并选中它；名字为空时拒绝。</summary>
    public Account AddOfflineAccount(string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("玩家名不能为空。");
        var uuid = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("OfflinePlayer:" + name)));
        return AddAccount(new Account { Name = name, Uuid = uuid.ToString("N") });
    }

    /// <summary>添加或替换（同一 UUID 的）账户，并选中它。</summary>
    public Account AddAccount(Account account)
    {
        Settings.Accounts.RemoveAll(x => x.Uuid == account.Uuid && x.IsMicrosoft == account.IsMicrosoft);
        Settings.Accounts.Add(account);
        SelectedAccount = account;
        AccountsChanged?.Invoke(this, EventArgs.Empty);
        return account;
    }

    public void RemoveAccount(Account account)
    {
        Settings.Accounts.Remove(account);
        SelectedAccount = SelectedAccount;
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
