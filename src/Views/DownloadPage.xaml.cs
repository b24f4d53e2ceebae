/*
 * The download page: the version manifest filtered by type, installing the chosen version through
 * the installer as a task; and the community search (Modrinth or CurseForge) with the files of the
 * chosen project, installing a file into the selected version's mods folder and naming the required
 * dependencies it still needs.
 */
using MicLauncher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MicLauncher.Views;

public sealed partial class DownloadPage : UserControl, IRefreshablePage
{
    private readonly AppState _state = App.State;
    private readonly MainWindow _shell = App.Shell;
    private readonly CommunityService _community = new();
    private List<VersionSummary> _manifest = [];

    public DownloadPage()
    {
        InitializeComponent();
    }

    public async Task OnShownAsync()
    {
        if (_manifest.Count == 0)
            _manifest = await _state.Installer.GetManifestAsync();
        ShowVersions();
    }

    /// <summary>清单中符合类型的版本；"old" 表示远古 Beta 与 Alpha。</summary>
    public static IEnumerable<VersionSummary> FilterByType(IEnumerable<VersionSummary> versions, string type) =>
        versions.Where(x => type == "old" ? x.Type.StartsWith("old_") : x.Type == type);

    private void ShowVersions()
    {
        var type = (TypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "release";
        VersionList.ItemsSource = FilterByType(_manifest, type).Select(x =>
        {
            var installed = _state.InstalledVersions.Any(v => v.Id == x.Id);
            return new VersionRow
            {
                Summary = x,
                DotBrush = new SolidColorBrush(installed ? Microsoft.UI.Colors.SeaGreen : Microsoft.UI.Colors.Gray),
                InstalledVisibility = installed ? Visibility.Visible : Visibility.Collapsed,
            };
        }).ToList();
    }

    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VersionList is not null) ShowVersions();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (VersionList.SelectedItem is not VersionRow row) return;
        var version = new InstalledVersion { Id = row.Id, DisplayName = row.Id, NeedsDownload = true };
        var task = _shell.ShowTaskProgress("正在安装 " + row.Id, true, "正在获取版本信息…");
        try
        {
            await _state.Installer.InstallAsync(version, p => task.Report(p.Stage, p.Fraction * 100, p.Detail), task.Token);
            await _state.RefreshVersionsAsync(true);
            task.Complete("安装完成", row.Id);
            ShowVersions();
        }
        catch (OperationCanceledException)
        {
            task.Hide();
        }
        catch (Exception ex)
        {
            Log.Error("安装版本失败", ex);
            task.Fail("安装失败：" + ex.Message);
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var source = (SourceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "modrinth";
            ItemList.ItemsSource = await _community.SearchAsync(source, "mod", QueryBox.Text, "", "");
        }
        catch (Exception ex)
        {
            _shell.Toast("搜索失败", ex.Message, ToastKind.Error);
        }
    }

    private async void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemList.SelectedItem is not CommunityItem item) return;
        try { FileList.ItemsSource = await _community.GetFilesAsync(item, "", ""); }
        catch (Exception ex) { _shell.Toast("读取文件列表失败", ex.Message, ToastKind.Error); }
    }

    private async void InstallFile_Click(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not CommunityFile file || _state.SelectedVersion is not { } version) return;
        var mods = Path.Combine(_state.Launch.GameDirectory(version.Id), "mods");
        var task = _shell.ShowTaskProgress("正在下载 " + file.FileName, true, "正在下载…");
        try
        {
            await HttpService.DownloadFileAsync(file.Url, Path.Combine(mods, file.FileName), null, task.Token);
            var dependencies = await _community.ResolveDependencyNamesAsync(file, task.Token);
            task.Complete("已安装到 " + version.DisplayName, dependencies.Count == 0 ? file.FileName : "还需要：" + string.Join("、", dependencies.Select(x => x.Name)));
        }
        catch (OperationCanceledException)
        {
            task.Hide();
        }
        catch (Exception ex)
        {
            task.Fail("下载失败：" + ex.Message);
        }
    }
}
