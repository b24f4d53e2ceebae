/*
 * The accounts page: lists the saved accounts, selects one, removes one, adds an offline account
 * by name, or signs in a Microsoft account through MicrosoftAuth's device code, shown in a dialog
 * while the sign-in is polled. Avatars come from SkinService.
 */
using MicLauncher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MicLauncher.Views;

public sealed partial class AccountsPage : UserControl, IRefreshablePage
{
    private readonly AppState _state = App.State;
    private readonly MainWindow _shell = App.Shell;
    private bool _loading;

    public AccountsPage()
    {
        InitializeComponent();
    }

    public Task OnShownAsync()
    {
        _loading = true;
        AccountList.ItemsSource = _state.Settings.Accounts.ToList();
        AccountList.SelectedItem = _state.SelectedAccount;
        _loading = false;
        return Task.CompletedTask;
    }

    private void AccountList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && AccountList.SelectedItem is Account account)
            _state.SelectedAccount = account;
    }

    private async void AddOffline_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var account = _state.AddOfflineAccount(OfflineNameBox.Text);
            OfflineNameBox.Text = "";
            await _state.Skins.LoadAvatarAsync(account);
            _shell.Toast("已添加离线账户", account.Name, ToastKind.Success);
        }
        catch (ArgumentException ex)
        {
            _shell.Toast("无法添加账户", ex.Message, ToastKind.Warning);
        }
        await OnShownAsync();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (AccountList.SelectedItem is not Account account) return;
        if (!await _shell.ConfirmAsync("移除账户", $"确定移除 {account.Name}？", "移除", true)) return;
        _state.RemoveAccount(account);
        await OnShownAsync();
    }

    private async void AddMicrosoft_Click(object sender, RoutedEventArgs e)
    {
        var clientId = _state.Settings.MsaClientId is { Length: > 0 } id ? id : ClientIdCatalog.FindByKey(_state.Settings.MsaProfile)?.ClientId ?? "";
        using var cts = new CancellationTokenSource();
        try
        {
            var code = await MicrosoftAuth.RequestDeviceCodeAsync(clientId, cts.Token);
            var dialog = new ContentDialog
            {
                XamlRoot = _shell.XamlRoot,
                Title = "微软账户登录",
                Content = new TextBlock { Text = $"请在浏览器打开 {code.VerificationUri}，输入代码：\r\n\r\n{code.UserCode}", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                CloseButtonText = "取消",
            };
            dialog.Closed += (_, _) => cts.Cancel();
            _ = dialog.ShowAsync();
            var result = await MicrosoftAuth.WaitForSignInAsync(clientId, code, cts.Token);
            dialog.Hide();
            var account = _state.AddAccount(new Account
            {
                Name = result.Name, IsMicrosoft = true, Uuid = result.Uuid, AccessToken = result.AccessToken, RefreshToken = result.RefreshToken,
                SkinUrl = result.SkinUrl, ClientId = result.ClientId, Xuid = result.Xuid, ExpiresAt = result.ExpiresAt,
            });
            await _state.Skins.LoadAvatarAsync(account);
            _shell.Toast("登录成功", account.Name, ToastKind.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warn("微软账户登录失败", ex);
            await _shell.ShowMessageAsync("登录失败", ex.Message);
        }
        await OnShownAsync();
    }
}
