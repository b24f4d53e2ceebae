/*
 * The home page: the selected account and version with a launch button that runs LaunchWorkflow.
 */
using MicLauncher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MicLauncher.Views;

public sealed partial class HomePage : UserControl, IRefreshablePage
{
    private readonly AppState _state = App.State;
    private readonly MainWindow _shell = App.Shell;
    private bool _launching;

    public HomePage()
    {
        InitializeComponent();
    }

    public async Task OnShownAsync()
    {
        await _state.RefreshVersionsAsync(false);
        var account = _state.SelectedAccount;
        AccountText.Text = account is null ? "未登录，请先在「账户」里添加账户" : $"{account.Name} · {account.KindName}";
        AccountAvatar.DisplayName = account?.Name ?? "";
        AccountAvatar.ProfilePicture = account?.Avatar;
        var version = _state.SelectedVersion;
        VersionText.Text = version is null ? "尚未安装游戏版本" : "当前版本：" + version.DisplayName;
        LaunchButton.IsEnabled = version is not null && !_launching;
    }

    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (_state.SelectedVersion is not { } version || _launching) return;
        _launching = true;
        LaunchButton.IsEnabled = false;
        try { await LaunchWorkflow.RunAsync(_state, _shell, version); }
        finally
        {
            _launching = false;
            await OnShownAsync();
        }
    }
}
