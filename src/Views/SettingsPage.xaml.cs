/*
 * Code-behind for the settings page. It ties each control to a field of the shared settings object
 * from App.State, and every user change writes the config at once through Save. LoadValues refills
 * the controls each time the page is shown. It sets _loading while it does so, which makes the
 * change handlers fired by those assignments return without saving. Text boxes commit on
 * LostFocus, while combos, toggles and number boxes commit on their change events. The browse
 * buttons put the picked path into a text box and then call that box's LostFocus handler, so
 * picked paths go through the same checks as typed ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MicLauncher.Models;
using MicLauncher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MicLauncher.Views;

public sealed partial class SettingsPage : UserControl, IRefreshablePage
{
    /// <summary>
    /// Shared app state and main window are captured once per page instance; all reads and writes
    /// of settings go through _state.Settings.
    /// </summary>
    private readonly AppState _state = App.State;
    private readonly MainWindow _shell = App.Shell;
    /// <summary>
    /// True while controls are being set in code; every change handler checks it so that
    /// programmatic assignments neither save nor trigger follow-up actions.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Re-entry guards for the two long-running flows, so a second click while one is running does
    /// nothing.
    /// </summary>
    private bool _updateInstalling;
    private bool _javaInstalling;
    /// <summary>
    /// Last profile that was successfully applied, used to put the combo back when a client ID
    /// prompt is cancelled.
    /// </summary>
    private ClientIdProfile? _currentProfile;
    /// <summary>
    /// Release found by the last successful check, or null; the install button acts on it and a
    /// change of update source clears it.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    public SettingsPage()
    {
        InitializeComponent();
        // Both labels show AppInfo.Version; only their prefixes differ.
        AboutVersionText.Text = "MicLauncher " + AppInfo.Version;
        AboutBuildText.Text = "BUILD " + AppInfo.Version;
    }

    /// <summary>
    /// Reloads all values on every show, so changes made elsewhere since the last visit appear; the
    /// work is synchronous, so a completed task is returned.
    /// </summary>
    public Task OnShownAsync()
    {
        LoadValues();
        return Task.CompletedTask;
    }

    private void LoadValues()
    {
        _loading = true;
        try
        {
            var settings = _state.Settings;
            GameDirBox.Text = settings.GameDirectory;
            JavaPathBox.Text = settings.JavaPath;
            JvmBox.Text = settings.JvmArguments;
            ClientProfileCombo.ItemsSource = ClientIdCatalog.Profiles;
            // Profile lookup falls through three steps: the saved profile key, then a profile
            // whose client ID matches the saved one, then the first profile that needs no typed
            // ID.
            var profile = ClientIdCatalog.FindByKey(settings.MsaProfile) ?? ClientIdCatalog.FindByClientId(settings.MsaClientId) ?? ClientIdCatalog.Profiles.FirstOrDefault(x => !x.RequiresInput);
            // A profile that needs a typed ID is unusable when no ID is saved, so the first
            // built-in profile is chosen instead; if none exists the original stays.
            if (profile is not null && profile.RequiresInput && string.IsNullOrWhiteSpace(settings.MsaClientId))
                profile = ClientIdCatalog.Profiles.FirstOrDefault(x => !x.RequiresInput) ?? profile;
            _currentProfile = profile;
            ClientProfileCombo.SelectedItem = profile;
            UpdateThirdPartyNotice(profile);
            // Out-of-range stored values are shown clamped (for example 512 shows as 1024), but
            // nothing is written back because _loading is set; the stored value changes only when
            // the user edits the box.
            MemoryBox.Value = Math.Clamp(settings.MemoryMb, 1024, 65536);
            ThreadsBox.Value = Math.Clamp(settings.DownloadThreads, 4, 64);
            // Any stored download source other than "BMCLAPI", including null or an unknown tag,
            // selects the first item.
            SourceCombo.SelectedIndex = settings.DownloadSource == "BMCLAPI" ? 1 : 0;
            // Unknown or empty update sources fall back to "GitHub", so the combo always has a
            // matching item.
            var updateTag = settings.UpdateSource is "Mirror" or "Official" ? settings.UpdateSource : "GitHub";
            UpdateSourceCombo.SelectedItem = UpdateSourceCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string?)x.Tag == updateTag);
            UpdateMirrorBox.Text = settings.UpdateMirror;
            UpdateMirrorBox.Visibility = updateTag == "Mirror" ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus.Text = $"当前版本 v{AppInfo.Version}。尚未检查更新。";
            HideAfterLaunchToggle.IsOn = settings.HideAfterLaunch;
            UpdateJavaDescription();
            SaveStatus.Text = "所有设置均保存在本机，修改后立即生效。";
        }
        finally
        {
            // Cleared in finally so an exception during loading cannot leave every handler
            // disabled.
            _loading = false;
        }
    }

    private void UpdateJavaDescription()
    {
        var java = _state.CurrentJava;
        JavaDesc.Text = java is null
            ? "未检测到 Java。安装 Java 21 后点击右侧刷新，或手动指定 java.exe。"
            : $"检测到 {java.Display}  ·  启动时按版本自动选择  ·  {java.Path}";
    }

    /// <summary>
    /// Writes the config and stamps the status line with the local time, e.g. "已保存  ·  14:05:09".
    /// </summary>
    private void Save(string message = "已保存")
    {
        _state.Config.Save();
        SaveStatus.Text = $"{message}  ·  {DateTime.Now:HH:mm:ss}";
    }

    private void UpdateSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var tag = (UpdateSourceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "GitHub";
        _state.Settings.UpdateSource = tag;
        // The mirror address box is shown only for the mirror source.
        UpdateMirrorBox.Visibility = tag == "Mirror" ? Visibility.Visible : Visibility.Collapsed;
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        // An update found through the old source is dropped, so installing always requires a fresh
        // check against the source now selected.
        _pendingUpdate = null;
        Save("更新源已保存");
    }

    private void UpdateMirror_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _state.Settings.UpdateMirror = UpdateMirrorBox.Text.Trim();
        Save("镜像地址已保存");
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The check button is disabled for the whole call and re-enabled in finally, whether the
        // check finds a release, finds none or throws.
        CheckUpdateButton.IsEnabled = false;
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        UpdateStatus.Text = "正在检查更新…";
        try
        {
            // A null result means no newer release; any exception is logged, clears the pending
            // update and is shown in the status text.
            _pendingUpdate = await _state.Updates.CheckAsync();
            if (_pendingUpdate is null)
            {
                UpdateStatus.Text = $"已是最新版本（v{AppInfo.Version}）。";
                return;
            }
            UpdateStatus.Text = $"发现新版本 v{_pendingUpdate.Version}（当前 v{AppInfo.Version}）。";
            InstallUpdateButton.Content = "下载并安装 " + _pendingUpdate.Version;
            InstallUpdateButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Warn("检查更新失败", ex);
            _pendingUpdate = null;
            UpdateStatus.Text = "检查更新失败：" + ex.Message;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate is null || _updateInstalling) return;
        _updateInstalling = true;
        InstallUpdateButton.IsEnabled = false;
        // Snapshot of the pending update so the download keeps one release even if _pendingUpdate
        // changes while awaiting.
        var update = _pendingUpdate;
        var task = _shell.ShowTaskProgress("正在下载更新 " + update.Version, true, "正在准备…");
        var progress = new Progress<InstallProgress>(p =>
        {
            // Fraction is turned into a whole percentage and clamped, e.g. 0.456 gives 46 and 1.02
            // gives 100.
            var percent = Math.Clamp((int)Math.Round(p.Fraction * 100.0), 0, 100);
            task.Report(p.Stage, percent, p.Detail);
        });
        try
        {
            // The task panel's token cancels the download, which arrives here as
            // OperationCanceledException.
            var path = await _state.Updates.DownloadInstallerAsync(update, progress, task.Token);
            task.Complete("更新已下载", Path.GetFileName(path));
            var confirmed = await _shell.ConfirmAsync(
                "安装更新",
                $"安装包已下载：{Path.GetFileName(path)}\r\n\r\n继续后将关闭当前启动器并运行安装程序，安装位置会沿用上一次的选择。",
                "关闭并安装", false);
            // Declining leaves the downloaded installer in place; finally still re-enables the
            // button.
            if (!confirmed) return;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Log.Info("已启动更新安装程序：" + path);
            // The installer is started before the launcher exits.
            Application.Current.Exit();
        }
        catch (OperationCanceledException)
        {
            task.Hide();
            // After cancellation the partly downloaded file is removed through the update service.
            _state.Updates.CleanupPartial();
            _shell.Toast("已取消更新", "已删除未完成的安装包。", ToastKind.Info);
        }
        catch (Exception ex)
        {
            Log.Error("下载更新失败", ex);
            task.Fail("下载更新失败：" + ex.Message,
                async () => { InstallUpdate_Click(this, new RoutedEventArgs()); await Task.CompletedTask; });
            _shell.Toast("下载更新失败", "可在「任务列表」里点继续。", ToastKind.Error);
        }
        finally
        {
            _updateInstalling = false;
            // The button is usable again only while a pending update is still recorded.
            InstallUpdateButton.IsEnabled = _pendingUpdate != null;
        }
    }

    private void GameDir_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Surrounding whitespace and quotes are stripped, so a pasted "D:\Games\.minecraft" with
        // quotes is accepted.
        var value = GameDirBox.Text.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(value))
        {
            // A blank entry is not saved; the box reverts to the stored directory.
            GameDirBox.Text = _state.Settings.GameDirectory;
            return;
        }
        // An unchanged path returns early, which avoids a needless save and version refresh.
        if (value == _state.Settings.GameDirectory) return;
        try
        {
            // Creating the directory first makes an invalid or unwritable path throw before the
            // setting is changed; the catch then restores the old text.
            Directory.CreateDirectory(value);
            _state.Settings.GameDirectory = value;
            Save("游戏目录已更新");
            // The version list refresh is started without awaiting it.
            _ = _state.RefreshVersionsAsync(false);
        }
        catch (Exception ex)
        {
            _shell.Toast("游戏目录无效", ex.Message, ToastKind.Error);
            GameDirBox.Text = _state.Settings.GameDirectory;
        }
    }

    private async void DownloadJava_Click(object sender, RoutedEventArgs e)
    {
        if (_javaInstalling) return;
        _javaInstalling = true;
        try { await PromptAndInstallJavaAsync(); }
        finally { _javaInstalling = false; }
    }

    private async Task PromptAndInstallJavaAsync()
    {
        // The dialog defaults to the last entry, Java 21; the clamp below maps a missing selection
        // (-1) to index 0, i.e. Java 8.
        int[] featureVersions = { 8, 11, 17, 21 };
        var combo = new ComboBox
        {
            MinWidth = 170,
            ItemsSource = featureVersions.Select(x => $"Java {x}").ToList(),
            SelectedIndex = featureVersions.Length - 1
        };
        var panel = new StackPanel { Spacing = 10, MinWidth = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = "将从 Azul 下载 Zulu JRE 并安装到启动器的数据目录，下载进度显示在「下载列表」页。",
            TextWrapping = TextWrapping.WrapWholeWords
        });
        panel.Children.Add(combo);

        var dialog = new ContentDialog
        {
            XamlRoot = _shell.XamlRoot,
            Title = "下载 Java 运行时",
            Content = panel,
            PrimaryButtonText = "开始下载",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var index = Math.Clamp(combo.SelectedIndex, 0, featureVersions.Length - 1);
        var ok = await LaunchWorkflow.InstallJavaWithTaskAsync(_state, _shell, featureVersions[index]);
        // On failure or cancel the install workflow returns false and the description is left
        // unchanged.
        if (!ok) return;
        UpdateJavaDescription();
        SaveStatus.Text = "Java 运行时已更新";
    }

    private async void JavaPath_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var typed = JavaPathBox.Text.Trim().Trim('"');
        // A blank entry is stored as an empty path, which the placeholder describes as automatic
        // detection; anything else is normalized before comparison so equivalent inputs do not
        // resave.
        var value = string.IsNullOrWhiteSpace(typed) ? "" : JavaService.NormalizeJavaPath(typed);
        if (value == _state.Settings.JavaPath) return;
        _state.Settings.JavaPath = value;
        JavaPathBox.Text = value;
        // The new path is saved before probing, so it is kept even when the probe cannot identify
        // it.
        Save("Java 路径已更新，正在重新检测…");
        if (!string.IsNullOrWhiteSpace(value))
        {
            // The probe result only selects which toast is shown; the full scan below runs in
            // every case and decides CurrentJava.
            var probe = await JavaService.ProbeAsync(value);
            if (probe is null)
            {
                _shell.Toast("无法识别该 Java", "请指向 java.exe / javaw.exe，或 Java 安装目录。", ToastKind.Error);
            }
            else
            {
                _shell.Toast("已识别 Java", probe.Display, ToastKind.Success);
            }
        }
        await _state.ScanJavaAsync();
        UpdateJavaDescription();
        SaveStatus.Text = _state.CurrentJava is null ? "未检测到可用 Java" : "Java 运行时已更新";
    }

    private void Jvm_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _state.Settings.JvmArguments = JvmBox.Text.Trim();
        Save("已保存");
    }

    private async void ClientProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (ClientProfileCombo.SelectedItem is not ClientIdProfile profile) return;
        // A profile with no built-in ID requires one from the user; the prompt is prefilled with
        // the saved ID.
        if (profile.RequiresInput && string.IsNullOrWhiteSpace(profile.ClientId))
        {
            var clientId = await PromptForClientIdAsync(profile.Name, $"{profile.Name} 的默认 Client ID 未内置。请填写你有权使用的应用 ID；该登录将以第三方应用身份进行。", _state.Settings.MsaClientId);
            if (string.IsNullOrWhiteSpace(clientId))
            {
                _loading = true;
                // A cancelled prompt restores the previous selection under _loading so this
                // handler does not run again.
                ClientProfileCombo.SelectedItem = _currentProfile;
                _loading = false;
                return;
            }
            ApplyProfile(profile, clientId);
            return;
        }
        ApplyProfile(profile, profile.ClientId);
    }

    private async void EditClientId_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProfile is null) return;
        var clientId = await PromptForClientIdAsync("编辑 Client ID", "填写你自己的 Azure 应用 Client ID。保存后会切换为自定义配置。", _state.Settings.MsaClientId);
        if (string.IsNullOrWhiteSpace(clientId)) return;
        // Edited IDs always go to the "custom" profile, or the last listed profile if no profile
        // has that key.
        var profile = ClientIdCatalog.FindByKey("custom") ?? ClientIdCatalog.Profiles.LastOrDefault();
        if (profile is null) return;
        ApplyProfile(profile, clientId);
        // The combo is changed under _loading so setting it does not rerun the selection handler
        // and prompt again.
        _loading = true;
        ClientProfileCombo.SelectedItem = profile;
        _loading = false;
    }

    private void ApplyProfile(ClientIdProfile profile, string clientId)
    {
        // Invalid IDs are rejected here before any state changes, which also covers preset IDs
        // passed straight from the selection handler.
        if (!Guid.TryParse(clientId, out _))
        {
            _shell.Toast("客户端 ID 格式不正确", "Azure 应用 ID 应该是标准 GUID，例如 xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx。", ToastKind.Error);
            return;
        }
        _currentProfile = profile;
        _state.Settings.MsaProfile = profile.Key;
        // The "mic" profile (matched case-insensitively) stores an empty client ID; every other
        // profile stores the trimmed ID.
        _state.Settings.MsaClientId = profile.Key.Equals("mic", StringComparison.OrdinalIgnoreCase) ? "" : clientId.Trim();
        UpdateThirdPartyNotice(profile);
        Save(profile.ThirdParty ? $"已切换为 {profile.Name}（第三方 Client ID）" : $"已切换为 {profile.Name}");
    }

    private void UpdateThirdPartyNotice(ClientIdProfile? profile)
    {
        // The notice is open only for a third-party profile; null or first-party profiles close it
        // and leave the old title and text in place.
        ThirdPartyClientNotice.IsOpen = profile?.ThirdParty == true;
        if (profile?.ThirdParty == true)
        {
            ThirdPartyClientNotice.Title = $"{profile.Name} · 第三方 Client ID";
            ThirdPartyClientNotice.Message = "当前使用第三方 Client ID。Microsoft 授权页会显示该应用的名称，登录可用性受该应用及 Microsoft/Mojang 条款约束。MicLauncher 不对您使用第三方 Client ID 的登录负责。";
        }
    }

    private async Task<string?> PromptForClientIdAsync(string profileName, string message, string current)
    {
        // A PasswordBox hides the pasted ID, and Peek mode lets the user reveal it while pressing
        // the reveal button.
        var input = new PasswordBox { Password = current, PlaceholderText = "粘贴 Client ID（GUID）", Width = 420, PasswordRevealMode = PasswordRevealMode.Peek };
        var panel = new StackPanel { Spacing = 10, MinWidth = 440 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords });
        panel.Children.Add(input);
        var dialog = new ContentDialog { XamlRoot = _shell.XamlRoot, Title = profileName, Content = panel, PrimaryButtonText = "使用", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        // Null is returned both on cancel and on an invalid GUID, and callers treat both as
        // cancelled; a valid value is returned trimmed.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        var value = input.Password.Trim();
        if (!Guid.TryParse(value, out _))
        {
            _shell.Toast("客户端 ID 格式不正确", "Client ID 必须是标准 GUID。", ToastKind.Error);
            return null;
        }
        return value;
    }

    private void MemoryBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // NumberBox reports NaN when its text is cleared; that is ignored rather than saved.
        if (_loading || double.IsNaN(args.NewValue)) return;
        _state.Settings.MemoryMb = (int)Math.Clamp(args.NewValue, 1024, 65536);
        Save("内存分配已更新");
    }

    private void ThreadsBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_loading || double.IsNaN(args.NewValue)) return;
        // Clamp matches the box's 4–64 range, so typed values outside it are pulled back before
        // saving.
        _state.Settings.DownloadThreads = (int)Math.Clamp(args.NewValue, 4, 64);
        Save("并发下载数已更新");
    }

    private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // With no readable tag the source is saved as "Official".
        var tag = (SourceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Official";
        _state.Settings.DownloadSource = tag;
        Save(tag == "BMCLAPI" ? "已切换到 BMCLAPI 镜像" : "已切换到 Mojang 官方源");
    }

    private void HideAfterLaunch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _state.Settings.HideAfterLaunch = HideAfterLaunchToggle.IsOn;
        Save("启动行为已更新");
    }

    // ── 按钮动作 ────────────────────────────────────────────────────
    private async void BrowseGameDir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder, FileTypeFilter = { "*" } };
            // WinUI 3 desktop pickers need the owning window handle before they can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_shell));
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                GameDirBox.Text = folder.Path;
                // The picked path goes through the same trimming, directory creation and save as a
                // typed one.
                GameDir_LostFocus(sender, e);
            }
        }
        catch (Exception ex) { _shell.Toast("无法选择文件夹", ex.Message, ToastKind.Error); }
    }

    private async void BrowseJava_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder, FileTypeFilter = { ".exe" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_shell));
            var file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                JavaPathBox.Text = file.Path;
                // The picked file goes through the same normalization, probing and rescan as a
                // typed path.
                JavaPath_LostFocus(sender, e);
            }
        }
        catch (Exception ex) { _shell.Toast("无法选择文件", ex.Message, ToastKind.Error); }
    }

    private async void RescanJava_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the scan finishes; finally re-enables it.
        RescanJavaButton.IsEnabled = false;
        JavaDesc.Text = "正在扫描 Java 运行时…";
        try
        {
            await _state.ScanJavaAsync();
            UpdateJavaDescription();
            SaveStatus.Text = _state.CurrentJava is null ? "未检测到 Java，请安装后再试。" : "Java 检测完成。";
        }
        finally
        {
            RescanJavaButton.IsEnabled = true;
        }
    }

    private void OpenGameDir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so that it exists when Explorer is asked to open it.
            Directory.CreateDirectory(_state.Settings.GameDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", _state.Settings.GameDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) { _shell.Toast("无法打开目录", ex.Message, ToastKind.Error); }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(ConfigService.LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", ConfigService.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) { _shell.Toast("无法打开日志目录", ex.Message, ToastKind.Error); }
    }

    private void OpenConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(ConfigService.RootDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", ConfigService.RootDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) { _shell.Toast("无法打开配置目录", ex.Message, ToastKind.Error); }
    }

    private void OpenJavaSite_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://adoptium.net/zh-CN/temurin/releases/");

    private void OpenClientIdGuide_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://learn.microsoft.com/zh-cn/entra/identity-platform/quickstart-register-app");

    private void OpenAzureFree_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://azure.microsoft.com/free/");

    private void OpenAzurePortal_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://portal.azure.com/#view/Microsoft_AAD_RegisteredApps/ApplicationsListBlade");

    private void OpenUrl(string url)
    {
        // UseShellExecute must be true for .NET to open a URL with the default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { _shell.Toast("无法打开网页", ex.Message, ToastKind.Error); }
    }
}
