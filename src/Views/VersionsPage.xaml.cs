/*
 * Lists the installed game versions from the shared app state and shows the chosen one in a detail
 * pane, which ShowDetail fills in. The selection is held in _selected and _selectedId. After every
 * forced refresh, Rebuild looks up the selection again by id, falling back to the app-wide
 * selected version and then to the first entry. Resources_Click builds a checkbox dialog of the
 * resources already inside a version and those in the global folders. It turns the ticks into
 * removals and copies, and asks before breaking mod dependencies. It then applies the changes on a
 * background task, and only after that succeeds does it save the kept set in settings. Launching
 * is guarded by a busy flag, deletion needs a typed phrase, and modpack import records the
 * existing version folders so that a cancel removes only the ones it created.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using MicLauncher.Models;
using MicLauncher.Services;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MicLauncher.Views;

public sealed partial class VersionsPage : UserControl, IRefreshablePage
{
    /// <summary>
    /// Both are read once from the App statics when the page is constructed, so they must already
    /// be set before the page is created.
    /// </summary>
    private readonly AppState _state = App.State;
    private readonly MainWindow _shell = App.Shell;

    /// <summary>
    /// Rebuild matches versions by Id rather than by object reference, so _selectedId is what
    /// carries the selection across a refresh; an empty string means nothing is remembered.
    /// </summary>
    private InstalledVersion? _selected;
    private string _selectedId = "";
    /// <summary>
    /// ShowDetail also reads this flag, so picking another version during a launch does not turn
    /// the launch button back on.
    /// </summary>
    private bool _launching; // 防止启动按钮被连点导致并发启动

    public VersionsPage()
    {
        InitializeComponent();
        // ItemsSource is assigned only here; later code changes only SelectedItem and Visibility,
        // never the source.
        VersionList.ItemsSource = _state.InstalledVersions;
    }

    /// <summary>
    /// Matches case-insensitively against either the Id or the DisplayName, and the first match in
    /// collection order wins. An unknown name is ignored, leaving the current selection and detail
    /// pane untouched.
    /// </summary>
    public void SelectVersion(string id)
    {
        var match = _state.InstalledVersions.FirstOrDefault(v =>
            v.Id.Equals(id, StringComparison.OrdinalIgnoreCase) ||
            v.DisplayName.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return;
        }

        _selected = match;
        _selectedId = match.Id;
        // Setting SelectedItem can also raise VersionList_SelectionChanged, which makes the same
        // assignments; ShowDetail only rewrites text and brushes, so running it twice does no
        // harm.
        VersionList.SelectedItem = match;
        VersionList.ScrollIntoView(match);
        ShowDetail(match);
    }

    public async Task OnShownAsync()
    {
        // Before the refresh, remember what to keep: the local selection first, then the app-wide
        // selected version, and otherwise whatever id was already stored.
        _selectedId = _selected?.Id ?? _state.SelectedVersion?.Id ?? _selectedId;
        await _state.RefreshVersionsAsync(force: true);
        Rebuild();
    }

    private void Rebuild()
    {
        // A snapshot, so the counts, the summary and the selection lookup below all work on the
        // same list.
        var versions = _state.InstalledVersions.ToList();
        CountText.Text = $"{versions.Count} 个";
        SummaryText.Text = versions.Count == 0
            ? "尚未安装游戏版本，前往下载页开始。"
            : $"共 {versions.Count} 个版本，游戏目录：{_state.Settings.GameDirectory}";

        // Versions that were skipped as incomplete are named in the summary, up to three of them,
        // joined with "、". For example, five skipped versions show the first three names, then
        // "等", with a total of 5.
        var incomplete = _state.Versions.SkippedVersions;
        if (incomplete.Count > 0)
        {
            var preview = string.Join("、", incomplete.Take(3));
            if (incomplete.Count > 3) preview += " 等";
            SummaryText.Text += $"；另有 {incomplete.Count} 个版本因不完整被隐藏：{preview}（重新安装该版本可修复）";
        }

        // The empty panel and the list share the same grid cell, so exactly one of them is
        // visible.
        EmptyPanel.Visibility = versions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        VersionList.Visibility = versions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Fallback order: the remembered id, then the app-wide selected version, then the first
        // version. For example, if the remembered version was deleted outside the launcher, the
        // selection moves to the app's selected version if that one still exists.
        var keep = versions.FirstOrDefault(x => x.Id == _selectedId)
                   ?? versions.FirstOrDefault(x => x.Id == _state.SelectedVersion?.Id)
                   ?? versions.FirstOrDefault();

        // When keep is null this clears the list selection, and the detail pane is reset to
        // placeholders.
        VersionList.SelectedItem = keep;
        if (keep is null)
        {
            _selected = null;
            ResetDetail();
            return;
        }

        _selected = keep;
        ShowDetail(keep);
    }

    /// <summary>
    /// Null selections, such as those raised while the list is cleared, are ignored, so the detail
    /// pane keeps the last version until Rebuild resets it.
    /// </summary>
    private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VersionList.SelectedItem is not InstalledVersion version)
        {
            return;
        }

        _selected = version;
        _selectedId = version.Id;
        ShowDetail(version);
    }

    /// <summary>
    /// Fills the detail pane from the version object, the saved resource selection and the file
    /// system; nothing here is cached between calls.
    /// </summary>
    private void ShowDetail(InstalledVersion version)
    {
        PreviewName.Text = version.Id;
        DetailName.Text = version.DisplayName;
        LoaderBadgeText.Text = version.Loader;
        TypeBadgeText.Text = version.TypeName;

        // Each known loader name gets its own badge color, and any other value, including a plain
        // version, falls to the default.
        var color = version.Loader switch
        {
            "Fabric" => ColorHelper.FromArgb(0xFF, 0x62, 0xB8, 0xFF),
            "Forge" => ColorHelper.FromArgb(0xFF, 0xF2, 0xC9, 0x4C),
            "NeoForge" => ColorHelper.FromArgb(0xFF, 0xFF, 0xB0, 0x66),
            "Quilt" => ColorHelper.FromArgb(0xFF, 0xB1, 0x8C, 0xFF),
            _ => ColorHelper.FromArgb(0xFF, 0x7A, 0xD9, 0x8B)
        };
        // The badge background uses the same RGB at alpha 38 of 255 (about 15% opacity), so the
        // fill is a faint tint of the text color.
        LoaderBadge.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            ColorHelper.FromArgb(38, color.R, color.G, color.B));
        LoaderBadgeText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);

        // A version counts as isolated when it has any saved resource selection or carries the
        // modpack marker. Isolated versions show versions/<id> as their game directory; all others
        // show the shared game directory.
        var resources = SelectedResources(version.Id);
        var isModpack = IsModpackVersion(version.Id);
        var hasResources = resources.Count > 0 || isModpack;
        GameDirText.Text = hasResources
            ? Path.Combine(_state.Settings.GameDirectory, "versions", version.Id)
            : _state.Settings.GameDirectory;
        SizeText.Text = FormatSize(version.SizeBytes);
        LastPlayedText.Text = LastPlayed(version);
        // For modpacks, the .jar files directly inside versions/<id>/mods are counted on disk.
        if (isModpack)
        {
            var modsDir = Path.Combine(
                _state.Settings.GameDirectory,
                "versions",
                version.Id,
                "mods");
            var modpackModCount = Directory.Exists(modsDir)
                ? Directory.EnumerateFiles(modsDir, "*.jar").Count()
                : 0;
            ModsText.Text = $"{modpackModCount} 个模组";
        }
        else
        {
            // Non-modpack isolated versions count the saved entries that start with "mods/", which
            // are choices rather than files. For example, ["mods/a.jar", "resourcepacks/b.zip"]
            // gives "1 个模组". Versions that are not isolated count the global mods folder instead.
            ModsText.Text = hasResources
                ? $"{resources.Count(x => x.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))} 个模组"
                : $"{CountMods()} 个模组";
        }
        // For example, three saved entries give the label "资源 3".
        ResourcesButton.Content = resources.Count == 0 ? "版本资源" : $"资源 {resources.Count}";
        DetailPath.Text = version.VersionJson;

        // Launch is allowed only when the version JSON exists on disk and no launch is running.
        LaunchButton.IsEnabled = File.Exists(version.VersionJson) && !_launching;
    }

    /// <summary>
    /// Puts placeholder text in the detail fields and disables launch; the badge colors and the
    /// resources button label are not touched.
    /// </summary>
    private void ResetDetail()
    {
        PreviewName.Text = "—";
        DetailName.Text = "选择一个版本";
        LoaderBadgeText.Text = "版本";
        TypeBadgeText.Text = "—";
        GameDirText.Text = "—";
        SizeText.Text = "—";
        LastPlayedText.Text = "—";
        ModsText.Text = "—";
        DetailPath.Text = "";
        LaunchButton.IsEnabled = false;
    }

    /// <summary>已选择的版本资源（相对游戏目录的路径，如 "mods/xxx.jar"）。</summary>
    private List<string> SelectedResources(string versionId) =>
        _state.Settings.VersionResources.TryGetValue(versionId, out var list) ? list : [];

    /// <summary>
    /// The presence of the ".mic-pack" file in the version directory is the only test; its contents
    /// are not read.
    /// </summary>
    private bool IsModpackVersion(string versionId) =>
        File.Exists(Path.Combine(_state.Versions.VersionDirectory(versionId), ".mic-pack"));

    /// <summary>
    /// Flow: show the dialog, classify the ticks, confirm any broken dependencies, skip if nothing
    /// changed, apply the changes on a background task, and then save the kept set. The selected
    /// version is copied into a local first, so later awaits keep working on the version the dialog
    /// was opened for even if _selected changes.
    /// </summary>
    private async void Resources_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        var version = _selected;
        var root = _state.Settings.GameDirectory;
        var versionDir = _state.Versions.VersionDirectory(version.Id);

        // 编辑前先把这个版本当时的选择存下来，用于判断哪些开关真的变了。
        var originalChosen = new HashSet<string>(
            SelectedResources(version.Id),
            StringComparer.OrdinalIgnoreCase);

        // 在后台读取版本内与全局资源目录里的 Mod 元数据，避免阻塞界面线程。
        var mods = await Task.Run(
            () => ReadModMetadata(root, versionDir));

        // Theme brushes are looked up once here and passed to the label and dependency-note
        // builders.
        var tertiary = (Microsoft.UI.Xaml.Media.Brush)Application
            .Current.Resources["TextFillColorTertiaryBrush"];
        var critical = (Microsoft.UI.Xaml.Media.Brush)Application
            .Current.Resources["SystemFillColorCriticalBrush"];

        var panel = new StackPanel { Spacing = 6, MinWidth = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = "「已在版本内」是这个版本目录里现有的资源，取消勾选会把它从该版本删除；「全局目录」里的资源勾选后会复制进这个版本。全局 mods / resourcepacks 等目录的原文件始终不会被删除。",
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = tertiary
        });

        // 每个 CheckBox 的 Tag 存它对应资源的“相对游戏目录”路径。
        var boxes = new List<CheckBox>();
        // 记录本次编辑初始时，「已在版本内」列表里有哪些项（勾选状态不论初始如何都要能改）。
        var originallyInVersion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 支持「版本隔离」的资源类型（与原版游戏目录下的子文件夹一致）。
        (string Folder, string Label, string Pattern)[] resourceKinds =
        [
            ("mods", "Mod", "*.jar"),
            ("resourcepacks", "资源包", "*.zip"),
            ("shaderpacks", "光影包", "*.zip"),
            ("datapacks", "数据包", "*.zip")
        ];

        // Built once from all metadata, from the version and the global folder alike, so "被依赖" can
        // name global mods that are not in this version.
        var dependentsOf = BuildDependentsIndex(mods);

        // Each kind is processed the same way: first the items already inside the version, then
        // the global items not yet in it.
        foreach (var kind in resourceKinds)
        {
            var globalDir = Path.Combine(root, kind.Folder);
            var versionResourceDir = Path.Combine(versionDir, kind.Folder);

            // 版本内已有的资源（可直接取消以删除）
            var inVersionFileList = SafeEnumerateFiles(versionResourceDir, kind.Pattern);

            // Subdirectories are offered for every kind, alongside the files that match the
            // pattern.
            var inVersionDirList = SafeEnumerateDirectories(versionResourceDir);

            // These name sets hide global entries that already exist in the version under the same
            // name, compared case-insensitively. For example, if mods/foo.jar is in both places,
            // only the in-version row appears.
            var localNames = inVersionFileList.Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var localDirNames = inVersionDirList.Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 全局目录里还没有加进该版本的资源（勾选表示复制进该版本）
            var globalOnlyFiles = SafeEnumerateFiles(globalDir, kind.Pattern)
                .Where(f => !localNames.Contains(Path.GetFileName(f))).ToList();
            var globalOnlyDirs = SafeEnumerateDirectories(globalDir)
                .Where(d => !localDirNames.Contains(Path.GetFileName(d))).ToList();

            // A kind with nothing on either side gets no header at all.
            if (inVersionFileList.Count + inVersionDirList.Count + globalOnlyFiles.Count + globalOnlyDirs.Count == 0)
            {
                continue;
            }

            AddSectionHeader(panel, kind.Label);

            if (inVersionFileList.Count + inVersionDirList.Count > 0)
            {
                AddSubHeader(panel, $"已在版本内（{inVersionFileList.Count + inVersionDirList.Count}）");
                foreach (var file in inVersionFileList)
                {
                    var name = Path.GetFileName(file);
                    var relative = $"{kind.Folder}/{name}";
                    // In-version items always start ticked, whatever the saved selection says;
                    // unticking one means deleting it from the version.
                    var box = new CheckBox { Tag = relative, IsChecked = true };
                    originallyInVersion.Add(relative);
                    boxes.Add(box);

                    // Metadata is looked up only for mods, by file name. The dependency note is
                    // indented 26 on the left and pulled up 4 so it sits under its checkbox.
                    if (kind.Folder == "mods" && mods.TryGetValue(name, out var meta))
                    {
                        box.Content = BuildModLabel(meta, tertiary);
                        panel.Children.Add(box);

                        var depNote = BuildModDependencyNote(meta, mods, dependentsOf, tertiary, critical);
                        if (depNote is not null)
                        {
                            depNote.Margin = new Thickness(26, -4, 0, 4);
                            panel.Children.Add(depNote);
                        }
                        continue;
                    }

                    box.Content = name;
                    panel.Children.Add(box);
                }

                foreach (var directory in inVersionDirList)
                {
                    var name = Path.GetFileName(directory);
                    var relative = $"{kind.Folder}/{name}";
                    var box = new CheckBox { Content = $"{name}/", Tag = relative, IsChecked = true };
                    originallyInVersion.Add(relative);
                    boxes.Add(box);
                    panel.Children.Add(box);
                }
            }

            if (globalOnlyFiles.Count + globalOnlyDirs.Count > 0)
            {
                AddSubHeader(panel, $"全局目录（{globalOnlyFiles.Count + globalOnlyDirs.Count}）");
                foreach (var file in globalOnlyFiles)
                {
                    var name = Path.GetFileName(file);
                    var relative = $"{kind.Folder}/{name}";
                    // Global items start ticked only if they were in the saved selection.
                    var box = new CheckBox { Tag = relative, IsChecked = originalChosen.Contains(relative) };
                    boxes.Add(box);

                    if (kind.Folder == "mods" && mods.TryGetValue(name, out var meta))
                    {
                        box.Content = BuildModLabel(meta, tertiary);
                        panel.Children.Add(box);

                        var depNote = BuildModDependencyNote(meta, mods, dependentsOf, tertiary, critical);
                        if (depNote is not null)
                        {
                            depNote.Margin = new Thickness(26, -4, 0, 4);
                            panel.Children.Add(depNote);
                        }
                        continue;
                    }

                    box.Content = name;
                    panel.Children.Add(box);
                }

                foreach (var directory in globalOnlyDirs)
                {
                    var name = Path.GetFileName(directory);
                    var relative = $"{kind.Folder}/{name}";
                    var box = new CheckBox
                    {
                        Content = $"{name}/",
                        Tag = relative,
                        IsChecked = originalChosen.Contains(relative)
                    };
                    boxes.Add(box);
                    panel.Children.Add(box);
                }
            }
        }

        if (boxes.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "这个版本和全局资源目录里都没有可管理的 Mod、资源包、光影或数据包。",
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The content scrolls once it passes 460 pixels in height.
        var dialog = new ContentDialog
        {
            XamlRoot = _shell.XamlRoot,
            Title = $"版本资源 · {version.DisplayName}",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "保存", CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // Any result other than Save, including closing the dialog, discards every change.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Everything ticked, both in-version and global, becomes the new saved selection and the
        // input to the dependency check.
        var kept = boxes
            .Where(x => x.IsChecked == true)
            .Select(x => (string)x.Tag!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var chosenGlobal = new List<string>();
        var removedFromVersion = new List<string>();
        // In-version items that were unticked are removed, and global items that were ticked are
        // copied. In-version items left ticked and global items left unticked need no action.
        foreach (var box in boxes)
        {
            var path = (string)box.Tag!;
            var nowChecked = box.IsChecked ?? false;
            if (originallyInVersion.Contains(path))
            {
                // 原本就在版本里的：勾选状态是用户说了算，取消勾选就删除它（保存时统一执行）。
                if (!nowChecked)
                {
                    removedFromVersion.Add(path);
                }
            }
            else if (nowChecked)
            {
                // 全局目录里勾选上的：复制进这个版本（保存时统一执行）。
                chosenGlobal.Add(path);
            }
        }

        // 卸载的 Mod 如果还有同版本里仍启用的 Mod 依赖它，先确认一次，
        // 避免把依赖项卸掉后游戏到启动才崩。
        var removedMods = removedFromVersion
            .Where(x => x.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Declining here abandons the whole save, so nothing is removed or copied.
        if (removedMods.Count > 0 && !await ConfirmRemoveDependenciesAsync(removedMods, kept.ToList(), mods))
        {
            return;
        }

        // Set equality between the global picks and the original selection less the items now in
        // the version. For example, if only mods/a.jar was saved, it is still a global-only item,
        // and it stays ticked with nothing removed, then counts 1 = 1 and containment hold, so the
        // save is skipped.
        if (removedFromVersion.Count == 0 &&
            chosenGlobal.Count == originalChosen.Count(x => !originallyInVersion.Contains(x)) &&
            chosenGlobal.All(originalChosen.Contains))
        {
            _shell.Toast("版本资源未变化", "勾选状态与之前一致。", ToastKind.Info);
            return;
        }

        var task = _shell.ShowTaskProgress($"正在应用版本资源 · {version.DisplayName}", true, "正在准备…");
        var ct = task.Token;
        // The total drives the percentage. Every path reported by the service advances the counter
        // by one.
        var total = removedFromVersion.Count + chosenGlobal.Count;
        var done = 0;
        var removedCount = 0;
        var addedCount = 0;
        try
        {
            // Progress<string> is created here on the UI thread, so its callbacks run back on that
            // thread. For example, with a total of 4, the third report shows 75% and "3 / 4  ·
            // name". The percentage is capped at 100, and a total of 0 passes -1.
            var reporter = new Progress<string>(relative =>
            {
                var name = Path.GetFileName(relative);
                var current = Interlocked.Increment(ref done);
                var percent = total > 0 ? Math.Min(100d, current * 100d / total) : -1d;
                task.Report("正在应用版本资源", percent, $"{current} / {total}" + (string.IsNullOrEmpty(name) ? "" : "  ·  " + name));
            });
            // The file work runs off the UI thread. ConfigureAwait(true) on the outer await brings
            // execution back to the UI thread for the settings and detail updates that follow.
            await Task.Run(async () =>
            {
                var applied = await _state.Versions.ApplyVersionResourceChangesAsync(
                    version,
                    removedFromVersion,
                    chosenGlobal,
                    kept,
                    reporter,
                    ct).ConfigureAwait(false);
                removedCount = applied.Removed;
                addedCount = applied.Added;
            }, ct).ConfigureAwait(true);
            task.Complete("版本资源已更新", $"卸载 {removedCount} 项，纳入 {addedCount} 项；全局目录中的原文件保持不变。");
            // The settings change only after a successful apply. An empty kept set deletes the
            // entry, so the version stops counting as isolated in ShowDetail unless it is a
            // modpack.
            var keptList = kept.ToList();
            if (keptList.Count == 0)
            {
                _state.Settings.VersionResources.Remove(version.Id);
            }
            else
            {
                _state.Settings.VersionResources[version.Id] = keptList;
            }
            _state.Config.Save();
            ShowDetail(version);
        }
        catch (OperationCanceledException)
        {
            // On cancel or failure the saved selection is left as it was, and the detail pane is
            // redrawn from it.
            task.Hide();
            _shell.Toast("已取消并回退", "本次对 Mod / 资源的修改已全部恢复到操作前。", ToastKind.Info);
            ShowDetail(version);
            return;
        }
        catch (Exception ex)
        {
            Log.Error("应用版本资源失败", ex);
            task.Fail("应用版本资源失败：" + ex.Message, null);
            _shell.Toast("应用资源失败", ex.Message, ToastKind.Error);
            ShowDetail(version);
            return;
        }
    }

    // -------- 本地资源收集与 UI 辅助 --------

    /// <summary>安全地列出文件（不存在或无权限时返回空列表）。</summary>
    private static List<string> SafeEnumerateFiles(string dir, string pattern)
    {
        // Files are sorted by file name. A missing folder or any error gives an empty list, so an
        // unreadable folder simply shows no entries.
        try
        {
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, pattern).OrderBy(Path.GetFileName).ToList()
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>安全地列出子目录。</summary>
    private static List<string> SafeEnumerateDirectories(string dir)
    {
        // Behaves the same way as SafeEnumerateFiles, but for subdirectories, with no pattern
        // filter.
        try
        {
            return Directory.Exists(dir)
                ? Directory.EnumerateDirectories(dir).OrderBy(Path.GetFileName).ToList()
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>资源类型分组标题（淡一号）。</summary>
    private static void AddSubHeader(Panel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 10,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[
                "TextFillColorTertiaryBrush"]
        });
    }

    /// <summary>
    /// Keyed by file name, case-insensitively. The global folder is read second, so when a file
    /// name exists in both places the global metadata replaces the version's copy. This runs inside
    /// Task.Run and touches no UI.
    /// </summary>
    private static Dictionary<string, ModMetadata> ReadModMetadata(string root, string versionDir)
    {
        var result = new Dictionary<string, ModMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var meta in ModMetadataReader.ReadDirectory(Path.Combine(versionDir, "mods")))
        {
            result[meta.FileName] = meta;
        }

        foreach (var meta in ModMetadataReader.ReadDirectory(Path.Combine(root, "mods")))
        {
            result[meta.FileName] = meta;
        }

        return result;
    }

    /// <summary>
    /// 反向依赖索引：key=被依赖的 modid，value=通过它作为必需依赖的 Mod 显示名。
    /// 用来提示「卸载这个 Mod 会影响谁」。
    /// </summary>
    private static Dictionary<string, List<string>> BuildDependentsIndex(
        Dictionary<string, ModMetadata> mods)
    {
        // Only required dependencies that survive the environment filter are indexed, and
        // dependent names are deduplicated case-insensitively. For example, if mods A and B both
        // require "lib", the result is result["lib"] = [A, B].
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods.Values)
        {
            foreach (var dep in ModMetadataReader.FilterEnvironment(mod.Dependencies).Where(x => x.Required))
            {
                if (!result.TryGetValue(dep.ModId, out var list))
                {
                    result[dep.ModId] = list = [];
                }

                if (!list.Contains(mod.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(mod.DisplayName);
                }
            }
        }

        return result;
    }

    /// <summary>分组标题（不带竖线）。</summary>
    private static void AddSectionHeader(Panel panel, string title)
    {
        // The first child gets no top margin and later ones get 10. In Resources_Click the intro
        // text is added first, so every section header there gets 10.
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 10, 0, 0)
        });
    }

    /// <summary>Mod 的 CheckBox 内容：显示名 + 灰色 modid/版本。</summary>
    private static StackPanel BuildModLabel(ModMetadata meta, Microsoft.UI.Xaml.Media.Brush tertiary)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = meta.DisplayName, FontSize = 12 });
        // The grey text is "modid version", or just the mod id when the version is blank. Unparsed
        // metadata shows the file name with a note instead.
        var version = string.IsNullOrWhiteSpace(meta.Version) ? meta.ModId : meta.ModId + " " + meta.Version;
        stack.Children.Add(new TextBlock
        {
            Text = meta.Parsed ? version : meta.FileName + "（未识别元数据）",
            FontSize = 9.5,
            Foreground = tertiary,
            VerticalAlignment = VerticalAlignment.Center
        });
        return stack;
    }

    /// <summary>Mod 依赖了谁 / 被谁依赖：可选 Mod 旁边的依赖说明。无依赖时返回 null。</summary>
    private static TextBlock? BuildModDependencyNote(
        ModMetadata meta,
        Dictionary<string, ModMetadata> mods,
        Dictionary<string, List<string>> dependentsOf,
        Microsoft.UI.Xaml.Media.Brush tertiary,
        Microsoft.UI.Xaml.Media.Brush critical)
    {
        // Dependencies are filtered by environment and deduplicated by mod id, keeping the first
        // entry; optional ones are listed too. Each shows its range when one is present.
        var deps = ModMetadataReader.FilterEnvironment(meta.Dependencies)
            .GroupBy(x => x.ModId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();

        var lines = new List<(string Text, bool Missing)>();
        if (deps.Count > 0)
        {
            var text = "依赖：" + string.Join("、", deps.Select(x =>
                string.IsNullOrWhiteSpace(x.Range) ? x.ModId : x.ModId + " " + x.Range));
            // The whole "依赖" line is marked missing, and drawn with the critical brush, when any
            // required dependency's id matches no known mod in either folder. For example, if
            // "lib" is required but absent, the line ends with "（缺失）".
            var missing = deps.Any(x => x.Required && !mods.Values.Any(m =>
                m.ModId.Equals(x.ModId, StringComparison.OrdinalIgnoreCase)));
            lines.Add((text, missing));
        }

        // Dependents are cut to three names, and then the total is added. For example, five
        // dependents show three names followed by "等 5 个".
        if (dependentsOf.TryGetValue(meta.ModId, out var by) && by.Count > 0)
        {
            var names = string.Join("、", by.Take(3));
            if (by.Count > 3)
            {
                names += $" 等 {by.Count} 个";
            }
            lines.Add(("被依赖：" + names, false));
        }

        if (lines.Count == 0)
        {
            return null;
        }

        var tb = new TextBlock { FontSize = 9.5, TextWrapping = TextWrapping.Wrap, Foreground = tertiary };
        foreach (var line in lines)
        {
            // A LineBreak separates the two lines, which lets each Run carry its own color.
            if (tb.Inlines.Count > 0)
            {
                tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.LineBreak());
            }

            tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = line.Missing ? line.Text + "（缺失）" : line.Text,
                Foreground = line.Missing ? critical : tertiary
            });
        }

        return tb;
    }

    /// <summary>
    /// 卸载 Mod 前检查它是否被「版本内仍启用」的 Mod 依赖。
    /// 影响到的 Mod 列表非空时弹出确认框，用户选择继续卸载返回 true。
    /// </summary>
    private async Task<bool> ConfirmRemoveDependenciesAsync(
        List<string> unchecking,
        List<string> chosen,
        Dictionary<string, ModMetadata> mods)
    {
        // Removed paths are mapped to file names and then to mod ids. Removed files without
        // metadata add no id, so they never trigger the prompt.
        var removedIds = unchecking
            .Select(Path.GetFileName)
            .Where(name => name is not null && mods.ContainsKey(name!))
            .Select(name => mods[name!].ModId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removedIds.Count == 0)
        {
            return true;
        }

        var chosenSet = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
        var affected = new List<string>();
        // Only mods in the new kept set are checked, whether they were already in the version or
        // just ticked in the global folder. Each one that has a required dependency on a removed
        // id adds a line such as "A 依赖 lib".
        foreach (var mod in mods.Values)
        {
            if (!chosenSet.Contains("mods/" + mod.FileName))
            {
                continue;
            }
            var hit = ModMetadataReader.FilterEnvironment(mod.Dependencies)
                .Where(x => x.Required && removedIds.Contains(x.ModId))
                .Select(x => x.ModId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (hit.Count > 0)
            {
                affected.Add($"{mod.DisplayName} 依赖 {string.Join("、", hit)}");
            }
        }

        if (affected.Count == 0)
        {
            return true;
        }

        // Close is the default button, so pressing Enter keeps the mods.
        var dialog = new ContentDialog
        {
            XamlRoot = _shell.XamlRoot,
            Title = "仍有 Mod 依赖它",
            Content = new TextBlock
            {
                Text = string.Join("\n", affected)
                       + "\n\n继续卸载后，这些 Mod 可能无法启动。仍要卸载吗？",
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21
            },
            PrimaryButtonText = "仍要卸载",
            CloseButtonText = "保留",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The stored time is converted to local time and compared with the current time. Buckets:
    /// under 2 minutes, under 1 hour, under 1 day, under 7 days, and otherwise a date. For example,
    /// 90 minutes ago gives TotalHours 1.5, which becomes "1 小时前" through the int cast. A time in
    /// the future gives a negative span and falls into the first bucket.
    /// </summary>
    private string LastPlayed(InstalledVersion version)
    {
        if (!_state.Settings.LastPlayed.TryGetValue(version.Id, out var when))
        {
            return "尚未启动";
        }

        var localTime = when.ToLocalTime();
        var span = DateTime.Now - localTime;
        if (span.TotalMinutes < 2)
        {
            return "刚刚";
        }

        if (span.TotalHours < 1)
        {
            return $"{(int)span.TotalMinutes} 分钟前";
        }

        if (span.TotalDays < 1)
        {
            return $"{(int)span.TotalHours} 小时前";
        }

        if (span.TotalDays < 7)
        {
            return $"{(int)span.TotalDays} 天前";
        }

        return localTime.ToString("yyyy.MM.dd");
    }

    /// <summary>
    /// Counts .jar files in the global mods folder, and any error gives "0".
    /// </summary>
    private string CountMods()
    {
        try
        {
            var dir = Path.Combine(_state.Settings.GameDirectory, "mods");
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*.jar").Count().ToString()
                : "0";
        }
        catch
        {
            return "0";
        }
    }

    /// <summary>
    /// Sizes of zero or less show a dash. At 1 GiB and above the size shows in GB with two
    /// decimals, and below that in MB with one decimal. For example, 1,610,612,736 bytes gives
    /// "1.50 GB" and 52,428,800 bytes gives "50.0 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "—";
        }

        const double gb = 1024.0 * 1024 * 1024;
        if (bytes >= gb)
        {
            return $"{bytes / gb:0.00} GB";
        }

        return $"{bytes / 1024.0 / 1024:0.0} MB";
    }

    /// <summary>
    /// The flag check covers clicks that arrive before the disabled button takes effect.
    /// </summary>
    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        if (_launching)
        {
            _shell.Toast("正在启动", "当前启动流程还没有结束，请稍候。", ToastKind.Info);
            return;
        }

        _launching = true;
        LaunchButton.IsEnabled = false;

        Log.Info("用户请求启动 " + _selected.Id);
        try
        {
            // A false result means the launch workflow stopped without starting the game; that is
            // only logged, and any message to the user is left to the workflow.
            var started = await LaunchWorkflow.RunAsync(_state, _shell, _selected);
            if (!started)
            {
                Log.Info("启动流程未完成：" + _selected.Id);
            }
        }
        catch (Exception ex)
        {
            Log.Error("启动入口异常", ex);
            await _shell.ShowMessageAsync("启动失败", ex.Message, "知道了");
        }
        finally
        {
            // Rebuild calls ShowDetail, which works out the enabled state again from the version
            // file; if no version remains, ResetDetail disables the button.
            _launching = false;
            LaunchButton.IsEnabled = true;
            Rebuild();
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        // 始终进入这个版本自己的隔离目录（versions/<id>），
        // 模组/截图等都会从这里读写，不会混到全局目录。
        OpenDirectory(_state.Versions.VersionDirectory(_selected.Id));
    }

    private void OpenMods_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        // Uses the same isolation rule as ShowDetail, so this opens the same mods folder that the
        // mod count was taken from.
        var hasResources = SelectedResources(_selected.Id).Count > 0 || IsModpackVersion(_selected.Id);
        OpenDirectory(hasResources
            ? Path.Combine(_state.Settings.GameDirectory, "versions", _selected.Id, "mods")
            : Path.Combine(_state.Settings.GameDirectory, "mods"));
    }

    private void OpenDirectory(string path)
    {
        try
        {
            // The directory is created first, so a mods folder that never existed can still be
            // opened instead of failing.
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _shell.Toast("无法打开目录", ex.Message, ToastKind.Error);
        }
    }

    /// <summary>
    /// 删除 Minecraft 版本：要求手动输入「确认删除」才能继续。
    /// </summary>
    private async Task<bool> ConfirmDeleteVersionAsync(InstalledVersion version)
    {
        // The typed phrase is compared with ordinal ==, so it must match exactly, including case
        // and surrounding spaces.
        var input = new TextBox
        {
            Header = "请输入“确认删除”以继续"
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = $"将永久删除“{version.DisplayName}”的整个版本目录 versions\\{version.Id}，" +
                   "包括其中的本地存档、模组和资源。此操作不会备份，也不会移入回收站。",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(input);

        var dialog = new ContentDialog
        {
            XamlRoot = _shell.XamlRoot,
            Title = "永久删除版本",
            Content = panel,
            PrimaryButtonText = "永久删除",
            CloseButtonText = "取消",
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.None
        };

        input.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = input.Text == "确认删除";
        // The phrase is checked again after the dialog closes, not just through the button's
        // enabled state.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && input.Text == "确认删除";
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The version and its id are copied before any await, so the deletion and the toast use
        // the version that was confirmed.
        var version = _selected;
        if (version is null)
        {
            return;
        }

        var deletingId = version.Id;
        try
        {
            if (!await ConfirmDeleteVersionAsync(version))
            {
                return;
            }

            await _state.Versions.DeleteVersionAsync(deletingId);
            // The selection is cleared so that Rebuild falls back to the app-wide selected version
            // or to the first entry.
            _selected = null;
            _selectedId = "";
            await _state.RefreshVersionsAsync(force: true);
            Rebuild();
            _shell.Toast("版本已删除", deletingId, ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("删除版本失败", ex);
            await _shell.ShowMessageAsync("删除失败", ex.Message, "知道了");
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A forced refresh is followed by Rebuild, the same pairing used after every change on
        // this page.
        await _state.RefreshVersionsAsync(force: true);
        Rebuild();
        _shell.Toast("已刷新", "本地版本列表已更新。", ToastKind.Success);
    }

    private async void AddVersion_Click(object sender, RoutedEventArgs e)
    {
        // Used by both the header button and the button in the empty-state panel.
        await _shell.NavigateToAsync("download");
    }

    /// <summary>从 .mrpack / .zip 整合包导入为新的独立版本。</summary>
    private async void ImportModpack_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads
        };
        picker.FileTypeFilter.Add(".mrpack");
        picker.FileTypeFilter.Add(".zip");
        // Desktop WinUI 3 pickers need the owner window handle before they are shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_shell));

        var file = await picker.PickSingleFileAsync();
        // A null file means the user closed the picker without choosing one.
        if (file is null)
        {
            return;
        }

        await ImportModpackAsync(file.Path);
    }

    private async Task ImportModpackAsync(string packPath)
    {
        // 记下导入前已有的版本目录：失败或取消时只清理「本次」导入新建出来的目录，
        // 不能波及用户原本就有的版本（可能是完整可用的另一个版本）。
        var versionDirsBefore = _state.Versions.SnapshotVersionDirectories();

        var task = _shell.ShowTaskProgress("正在导入整合包", true, "正在解析整合包…");
        var progress = new Progress<InstallProgress>(p =>
        {
            // For example, a Fraction of 0.456 becomes 46. The value is clamped to the 0–100
            // range, and the detail text falls back to the stage name.
            var percent = (int)Math.Round(p.Fraction * 100);
            var detail = string.IsNullOrWhiteSpace(p.Detail) ? p.Stage : p.Detail;
            task.Report(p.Stage, Math.Clamp(percent, 0, 100), detail);
        });

        try
        {
            var installed = await _state.Versions.ImportModpackAsync(packPath, progress, task.Token);

            // 导入完成后刷新列表，并选中新建的整合包版本进入详情。
            _state.Settings.SelectedVersionId = installed.Id;
            // After the refresh, the new version is looked up by id in the refreshed collection.
            // If it is not found, the detail pane stays as it was.
            await _state.RefreshVersionsAsync(force: true);
            _selectedId = installed.Id;
            _selected = _state.InstalledVersions.FirstOrDefault(x => x.Id == installed.Id);
            if (_selected is not null)
            {
                VersionList.SelectedItem = _selected;
                ShowDetail(_selected);
            }

            task.Complete("整合包导入完成", $"{installed.DisplayName} 已创建为独立版本。");
            _shell.Toast("整合包导入完成", $"{installed.DisplayName} 已创建为独立版本。", ToastKind.Success);
        }
        catch (OperationCanceledException)
        {
            task.Hide();
            // 取消后立刻清理本次新建的版本目录，避免留下创建了一半、启动器当成
            // 可用版本的半成品，也避免残留文件影响下一次导入。
            var removed = _state.Versions.CleanupIncompleteVersions(versionDirsBefore);
            // After cleanup, the list is refreshed and rebuilt so that removed folders disappear
            // from it.
            await _state.RefreshVersionsAsync(force: true);
            Rebuild();
            _shell.Toast(
                "已取消导入",
                removed > 0 ? $"已删除本次未完成的整合包内容（{removed} 个版本目录）。" : "已取消，没有产生可清理的内容。",
                ToastKind.Info);
        }
        catch (Exception ex)
        {
            Log.Error("导入整合包失败", ex);
            // Unlike cancellation, a failure does not call CleanupIncompleteVersions. The retry
            // callback runs this whole method again with the same path, taking a fresh snapshot at
            // that point.
            task.Fail("导入失败：" + ex.Message, () => ImportModpackAsync(packPath));
            _shell.Toast("导入失败", "已下载的文件会保留，可在「任务列表」里点继续。", ToastKind.Error);
        }
    }
}
