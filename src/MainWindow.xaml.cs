/*
 * Hosts the launcher pages in a single frame, creating each page on first visit and caching it by
 * navigation key so it is reused afterwards. Navigation runs one at a time: while a switch and its
 * page refresh are in progress, further requests are kept as one pending key and handled
 * afterwards. On load, shared state is initialised, the game folder may be asked for, the splash
 * is hidden, and only then does navigation become active. Closing is held back while tasks run, so
 * they can be cancelled first. Toasts and dialogs for the rest of the app are shown from here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MicLauncher.Models;
using MicLauncher.Services;
using MicLauncher.Views;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MicLauncher;

/// <summary>启动器主窗口：导航、账户卡片、搜索、提示条与对话框。</summary>
public sealed partial class MainWindow : Window, IDialogService
{
    /// <summary>
    /// Search suggestions are matched against these names, in the same order as the menu. Each name
    /// must also appear in the key switch in SearchBox_QuerySubmitted, or choosing it does nothing.
    /// </summary>
    private static readonly string[] PageNames = { "主页", "版本管理", "下载游戏", "任务列表", "账户", "设置" };

    /// <summary>
    /// Stays false until MainWindow_Loaded finishes startup. Until then NavigateAsync, the
    /// selection handler and the activation refresh all return at once.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while NavigateAsync is switching or refreshing a page. Requests that arrive during that
    /// time go to _pendingNavigation instead of starting a second navigation.
    /// </summary>
    private bool _navigating;
    /// <summary>
    /// The account whose PropertyChanged is currently subscribed. It is kept so the handler can be
    /// removed when another account is selected.
    /// </summary>
    private Account? _watchedAccount;
    /// <summary>
    /// Holds only the latest request, so a burst of clicks during a slow refresh ends on the last
    /// one.
    /// </summary>
    private string? _pendingNavigation;
    /// <summary>
    /// Set while SyncNavSelection changes NavView.SelectedItem, so the SelectionChanged event this
    /// raises does not start a navigation.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// Becomes true once running tasks have been cancelled, so the second Close call is let through
    /// by MainWindow_Closing.
    /// </summary>
    private bool _shutdownConfirmed;

    private readonly AppState _state = App.State;
    /// <summary>
    /// Each page instance is created once per key and kept, so its state survives switching away
    /// and back.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    /// <summary>
    /// Empty until the first navigation, so no key compares equal to it before then.
    /// </summary>
    private string _currentKey = "";
    /// <summary>
    /// MinValue makes the first activation pass the 1.5 second throttle.
    /// </summary>
    private DateTime _lastActivateRefresh = DateTime.MinValue;

    public MainWindow()
    {
        // Must run before any named element is used below.
        InitializeComponent();
        TitleBarVersionText.Text = AppInfo.Version;
        PaneFooterVersionText.Text = "MicLauncher " + AppInfo.Version;
        RootGrid.RequestedTheme = ElementTheme.Default;
        // Together with SetTitleBar, this makes the custom AppTitleBar row the window's drag
        // region in place of the system caption.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        TryEnableMica();
        ConfigureWindow();
        // The backdrop fallback colour and the caption button colours depend on the theme, so both
        // are applied again when it changes.
        RootGrid.ActualThemeChanged += (_, _) =>
        {
            TryEnableMica();
            UpdateTitleBarTheme();
        };
        RootGrid.Loaded += MainWindow_Loaded;
        _state.PropertyChanged += State_PropertyChanged;
        _state.AccountsChanged += (_, _) => UpdatePaneAccount();
        // Any newly started task brings the task list to the front.
        _state.Tasks.TaskStarted += OnTaskStarted;
        _state.Tasks.EnsureDispatcher(DispatcherQueue);
        Activated += MainWindow_Activated;
        AppWindow.Closing += MainWindow_Closing;
    }

    private async void OnTaskStarted(object? sender, EventArgs e)
    {
        try
        {
            // A navigation the user already queued wins over this automatic switch.
            if (_pendingNavigation != null)
                return;
            await NavigateToAsync("downloads");
        }
        catch (Exception ex)
        {
            Log.Warn("自动切换到任务列表失败", ex);
        }
    }

    private void MainWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The close goes ahead at once when nothing is running or the shutdown has already been
        // confirmed.
        if (_shutdownConfirmed || _state.Tasks.RunningCount == 0)
            return;
        // Cancels this close. ShutdownAfterCancellingTasksAsync calls Close again once tasks have
        // stopped or the wait has run out.
        args.Cancel = true;
        _ = ShutdownAfterCancellingTasksAsync();
    }

    /// <summary>取消所有运行中的任务，最多等待 12 秒后关闭窗口。</summary>
    private async Task ShutdownAfterCancellingTasksAsync()
    {
        // Copies the running items into a list first, so the loop works over a fixed set while
        // cancellation proceeds.
        foreach (TaskItem item in _state.Tasks.Items.Where(x => x.IsRunning).ToList())
            _state.Tasks.Cancel(item);

        // Polls every 100 ms until nothing is running or 12 seconds have passed, which is about
        // 120 checks at most.
        DateTime deadline = DateTime.UtcNow.AddSeconds(12);
        while (_state.Tasks.RunningCount > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(100);

        if (_state.Tasks.RunningCount > 0)
            Log.Warn("关闭窗口时仍有任务未结束，已强制退出（备份目录可能保留）。", null);

        // Must be set before Close, or MainWindow_Closing would cancel the close again.
        _shutdownConfirmed = true;
        Close();
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
            return;
        // Only the versions page is refreshed on activation, and only once startup has finished.
        if (!_ready || ContentFrame.Content is not VersionsPage versionsPage)
            return;
        // Throttles refreshes. With activations at 10.0 s, 11.0 s and 11.6 s, the first refreshes,
        // the second is skipped (1.0 < 1.5) and the third refreshes.
        if ((DateTime.UtcNow - _lastActivateRefresh).TotalSeconds < 1.5)
            return;
        // The timestamp is updated before the await, so activations that come in during a slow
        // refresh are throttled as well.
        _lastActivateRefresh = DateTime.UtcNow;
        try
        {
            await versionsPage.OnShownAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("窗口激活后刷新版本页失败", ex);
        }
    }

    /// <summary>
    /// The dialogs below take their XamlRoot from this. It comes from RootGrid, which has one only
    /// once it is in the visual tree.
    /// </summary>
    public XamlRoot XamlRoot => RootGrid.XamlRoot;

    private void ConfigureWindow()
    {
        try
        {
            AppWindow.Title = "MicLauncher";
            // The window is sized to 1240×800 and centred in the work area. For example, a
            // 1920×1040 work area at 0,0 gives a position of (340, 120).
            AppWindow.Resize(new SizeInt32(1240, 800));
            RectInt32 workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            AppWindow.Move(new PointInt32(workArea.X + (workArea.Width - 1240) / 2, workArea.Y + (workArea.Height - 800) / 2));
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "mic.ico");
            // The icon is set only when the file ships next to the executable. Otherwise the
            // default icon stays.
            if (File.Exists(iconPath))
                AppWindow.SetIcon(iconPath);
            // The caption button colours are set only when the window exposes a title bar object.
            if (AppWindow.TitleBar != null)
            {
                AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
                AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
                UpdateTitleBarTheme();
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves the window at its default size, position and icon instead of
            // stopping startup.
            Log.Warn("窗口初始化失败", ex);
        }
    }

    /// <summary>
    /// When the element theme is Default, the application's requested theme decides.
    /// </summary>
    private bool IsLightTheme =>
        RootGrid.ActualTheme == ElementTheme.Light ||
        (RootGrid.ActualTheme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Light);

    /// <summary>
    /// With Mica, the grid is made transparent so the backdrop shows through. Without it, or if
    /// setting it throws, a solid light or dark grey matching the theme is used.
    /// </summary>
    private void TryEnableMica()
    {
        Windows.UI.Color fallback = IsLightTheme
            ? ColorHelper.FromArgb(255, 243, 243, 243)
            : ColorHelper.FromArgb(255, 30, 30, 30);
        try
        {
            if (MicaController.IsSupported())
            {
                SystemBackdrop = new MicaBackdrop();
                RootGrid.Background = new SolidColorBrush(Colors.Transparent);
            }
            else
            {
                SystemBackdrop = null;
                RootGrid.Background = new SolidColorBrush(fallback);
            }
        }
        catch
        {
            SystemBackdrop = null;
            RootGrid.Background = new SolidColorBrush(fallback);
        }
    }

    private void UpdateTitleBarTheme()
    {
        if (AppWindow.TitleBar == null)
            return;
        bool light = IsLightTheme;
        // Caption glyphs are drawn in black on light themes and white on dark ones.
        AppWindow.TitleBar.ButtonForegroundColor = light ? Colors.Black : Colors.White;
        AppWindow.TitleBar.ButtonHoverForegroundColor = light ? Colors.Black : Colors.White;
        // Hover and pressed backgrounds are faint overlays: black at alpha 24 and 36 on light
        // themes, white at 32 and 42 on dark ones.
        AppWindow.TitleBar.ButtonHoverBackgroundColor = light
            ? ColorHelper.FromArgb(24, 0, 0, 0)
            : ColorHelper.FromArgb(32, 255, 255, 255);
        AppWindow.TitleBar.ButtonPressedForegroundColor = light ? Colors.Black : Colors.White;
        AppWindow.TitleBar.ButtonPressedBackgroundColor = light
            ? ColorHelper.FromArgb(36, 0, 0, 0)
            : ColorHelper.FromArgb(42, 255, 255, 255);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The account card is filled in before the slow initialisation, so the pane is not blank
        // behind the splash.
        UpdatePaneAccount();
        WatchAccount();
        try
        {
            await _state.InitializeAsync();
        }
        catch (Exception ex)
        {
            // A failed initialisation is reported, but startup goes on so the window stays usable.
            Log.Error("启动器初始化失败", ex);
            Toast("初始化失败", ex.Message, ToastKind.Error);
        }
        // The folder prompt appears over the splash, before any page is created.
        if (!_state.Settings.GameDirectoryConfigured)
            await PromptGameDirectoryAsync();

        SplashOverlay.Visibility = Visibility.Collapsed;
        // Must be set before NavigateAsync, which returns at once while this is false.
        _ready = true;
        TryEnableMica();
        UpdateTitleBarTheme();
        UpdatePaneAccount();
        await NavigateAsync("home");
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties refresh the pane card. A change of account also moves the property
        // subscription to the new account.
        if (e.PropertyName is "SelectedAccount" or "SelectedVersion" or "CurrentJava")
        {
            UpdatePaneAccount();
            if (e.PropertyName == "SelectedAccount")
                WatchAccount();
        }
    }

    private void WatchAccount()
    {
        // The old account is unsubscribed before the new one is subscribed. This keeps exactly one
        // account watched and stops a replaced account from updating the pane.
        if (_watchedAccount != null)
            _watchedAccount.PropertyChanged -= Account_PropertyChanged;
        _watchedAccount = _state.SelectedAccount;
        if (_watchedAccount != null)
            _watchedAccount.PropertyChanged += Account_PropertyChanged;
    }

    private void Account_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdatePaneAccount();
    }

    private void UpdatePaneAccount()
    {
        Account? account = _state.SelectedAccount;
        // With no selected account, placeholder text is shown and the profile picture is cleared.
        PaneAccountName.Text = account?.Name ?? "未登录";
        PaneAccountKind.Text = account?.KindName ?? "点击此处登录账户";
        PaneAvatar.DisplayName = account?.Name ?? "未登录";
        PaneAvatar.ProfilePicture = account?.Avatar;
    }

    /// <summary>导航到指定页面；正在导航时记下请求，稍后再处理。</summary>
    public Task NavigateToAsync(string key)
    {
        // While busy, this returns a finished task at once, so callers do not wait for a queued
        // navigation to run.
        if (_navigating)
        {
            _pendingNavigation = key;
            return Task.CompletedTask;
        }
        return NavigateAsync(key);
    }

    private async Task NavigateAsync(string key)
    {
        if (!_ready)
            return;

        // Asking for the page already shown only refreshes it and drops any pending request.
        if (_currentKey == key && ContentFrame.Content != null)
        {
            _pendingNavigation = null;
            SyncNavSelection(key);
            if (ContentFrame.Content is IRefreshablePage current)
            {
                try
                {
                    await current.OnShownAsync();
                }
                catch (Exception ex)
                {
                    Log.Warn("页面 " + key + " 刷新失败", ex);
                }
            }
            return;
        }

        _navigating = true;
        try
        {
            if (!_pages.TryGetValue(key, out FrameworkElement? page))
            {
                // Any key not listed, including "home", creates a HomePage, which is cached under
                // that key.
                page = key switch
                {
                    "versions" => new VersionsPage(),
                    "download" => new DownloadPage(),
                    "downloads" => new TasksPage(),
                    "accounts" => new AccountsPage(),
                    "settings" => new SettingsPage(),
                    _ => new HomePage(),
                };
                _pages[key] = page;
            }

            // The content is assigned only when it changes, to avoid reloading the same element.
            if (ContentFrame.Content != page)
                ContentFrame.Content = page;
            _currentKey = key;
            // Keeps the menu highlight in step when navigation came from code, search or the
            // account card.
            SyncNavSelection(key);

            if (page is IRefreshablePage refreshable)
            {
                try
                {
                    await refreshable.OnShownAsync();
                }
                catch (Exception ex)
                {
                    Log.Warn("页面 " + key + " 刷新失败", ex);
                    // Refresh failures on a real switch are toasted. A failed re-refresh of the
                    // same page is only logged.
                    Toast("页面加载失败", ex.Message, ToastKind.Error);
                }
            }
        }
        finally
        {
            // Runs even if page creation throws, so navigation never stays locked.
            _navigating = false;
        }

        // After the lock is released, the pending key is taken and cleared before recursing.
        // Requests made during that recursion are handled in turn.
        string? pending = _pendingNavigation;
        _pendingNavigation = null;
        if (!string.IsNullOrEmpty(pending) && pending != _currentKey)
            await NavigateAsync(pending);
    }

    private void SyncNavSelection(string key)
    {
        // Returns early when the item is already selected, so no SelectionChanged event is raised
        // for it.
        if (NavView.SelectedItem is NavigationViewItem selected && selected.Tag as string == key)
            return;

        _syncingSelection = true;
        try
        {
            foreach (NavigationViewItem item in NavView.MenuItems.OfType<NavigationViewItem>())
            {
                if (item.Tag as string == key)
                {
                    NavView.SelectedItem = item;
                    // Returning from inside the try still runs the finally, which clears the
                    // guard.
                    return;
                }
            }
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    private async void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (!_ready)
            return;
        // Items without a string Tag are ignored.
        if (args.SelectedItemContainer is not NavigationViewItem item || item.Tag is not string key)
            return;
        // Ignores changes made by SyncNavSelection and re-selection of the page already shown.
        if (_syncingSelection || key == _currentKey)
            return;
        if (_navigating)
        {
            _pendingNavigation = key;
            return;
        }
        await NavigateAsync(key);
    }

    private async void AccountCard_Click(object sender, RoutedEventArgs e)
    {
        await NavigateToAsync("accounts");
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first, so Explorer can open it even before anything has been
            // logged.
            Directory.CreateDirectory(ConfigService.LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", ConfigService.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Toast("无法打开日志目录", ex.Message, ToastKind.Error);
        }
    }

    /// <summary>若设置了启动后隐藏，则在游戏启动后最小化窗口。</summary>
    public void MinimizeAfterLaunch()
    {
        if (!_state.Settings.HideAfterLaunch)
            return;
        try
        {
            // Only an overlapped presenter can minimise. Any failure is ignored, because the game
            // has already started.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Minimize();
        }
        catch
        {
        }
    }

    public TaskProgressHandle ShowTaskProgress(string title, bool cancelable, string initialStatus)
    {
        // The progress entry is created in the shared task list, not shown as a dialog on this
        // window.
        return _state.Tasks.Start(title, cancelable, initialStatus);
    }

    public void NavigateAccounts() => _ = NavigateToAsync("accounts");

    /// <summary>游戏启动后的提示条。</summary>
    public void ShowLaunchNotice(string title, string message) => Toast(title, message, ToastKind.Success);

    /// <summary>等游戏窗口出现（delayMs 毫秒）后，按设置把启动器最小化。</summary>
    public async Task RequestSilentWindowAsync(int delayMs)
    {
        await Task.Delay(delayMs);
        DispatcherQueue.TryEnqueue(MinimizeAfterLaunch);
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing refreshes suggestions, not text set by code or by choosing a suggestion.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            return;

        string query = sender.Text.Trim();
        if (query.Length == 0)
        {
            sender.ItemsSource = null;
            return;
        }

        // Matching page names come first, followed by at most five installed versions matched by
        // id or display name. Distinct removes any repeated entries.
        List<string> suggestions = PageNames.Where(x => x.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        suggestions.AddRange(_state.InstalledVersions
            .Where(x => x.Id.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(5)
            .Select(x => x.DisplayName));
        sender.ItemsSource = suggestions.Distinct().ToList();
    }

    private async void SearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // A chosen suggestion takes precedence over the typed text.
        string query = (args.ChosenSuggestion as string ?? args.QueryText).Trim();
        if (query.Length == 0)
            return;

        // A version is looked up even for page-name queries. It only matters when the query is not
        // a page name, or when it leads to the versions page.
        InstalledVersion? version = _state.InstalledVersions.FirstOrDefault(x =>
            x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            x.Id.Contains(query, StringComparison.OrdinalIgnoreCase));

        // "下载列表" is also accepted for the task list. Any other text opens the versions page only
        // if some version matched; otherwise the query is ignored.
        string key = query switch
        {
            "主页" => "home",
            "版本管理" => "versions",
            "下载游戏" => "download",
            "下载列表" => "downloads",
            "任务列表" => "downloads",
            "账户" => "accounts",
            "设置" => "settings",
            _ => version != null ? "versions" : "",
        };
        if (key.Length == 0)
            return;

        sender.Text = "";
        await NavigateToAsync(key);
        // The version is selected only if the versions page already exists in the cache. A
        // navigation that was merely queued may not have created it yet.
        if (version != null && _pages.TryGetValue("versions", out FrameworkElement? element) &&
            element is VersionsPage versionsPage)
        {
            versionsPage.SelectVersion(version.Id);
        }
    }

    /// <summary>首次启动时让用户选择游戏目录。</summary>
    private async Task PromptGameDirectoryAsync()
    {
        // The default folder is under the roaming AppData folder.
        string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");

        var pathBox = new TextBox
        {
            Text = _state.Settings.GameDirectory,
            PlaceholderText = "例如 C:\\Users\\你的名字\\AppData\\Roaming\\.minecraft",
            FontSize = 12,
        };
        var error = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        var browse = new Button
        {
            Content = "浏览…",
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(pathBox);
        Grid.SetColumn(browse, 1);
        row.Children.Add(browse);

        var panel = new StackPanel { Spacing = 10, MinWidth = 470 };
        panel.Children.Add(new TextBlock
        {
            Text = "MicLauncher 需要一个文件夹来存放游戏版本、资源与存档。你可以选择现有的 .minecraft 目录，或创建一个新的目录。",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(row);
        panel.Children.Add(error);
        panel.Children.Add(new TextBlock
        {
            Text = "此设置之后可以随时在“设置 → 游戏目录”中修改。",
            FontSize = 10.5,
            Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
        });

        browse.Click += async (_, _) =>
        {
            try
            {
                var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
                picker.FileTypeFilter.Add("*");
                // A desktop app must link the picker to this window's handle before showing it.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                var folder = await picker.PickSingleFolderAsync();
                if (folder != null)
                    pathBox.Text = folder.Path;
            }
            catch (Exception ex)
            {
                // Picker errors are shown inside the dialog, so the dialog stays open.
                error.Text = "无法打开文件夹选择器：" + ex.Message;
                error.Visibility = Visibility.Visible;
            }
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "选择游戏目录",
            Content = panel,
            PrimaryButtonText = "使用此目录",
            SecondaryButtonText = "使用默认目录",
            CloseButtonText = "稍后设置",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Surrounding spaces and quotes are removed, so a pasted "D:\Games\mc" in quotes
            // becomes D:\Games\mc.
            string dir = pathBox.Text.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(dir))
            {
                error.Text = "请选择一个有效的文件夹。";
                error.Visibility = Visibility.Visible;
                // Cancelling the button click keeps the dialog open with the error showing.
                args.Cancel = true;
                return;
            }
            try
            {
                // The folder is created before it is saved in settings, so a path that cannot be
                // created is never stored.
                Directory.CreateDirectory(dir);
                _state.Settings.GameDirectory = dir;
            }
            catch (Exception ex)
            {
                error.Text = "无法使用该目录：" + ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
        dialog.SecondaryButtonClick += (_, _) =>
        {
            // The default folder is stored even if creating it fails. That failure is ignored.
            _state.Settings.GameDirectory = defaultDir;
            try
            {
                Directory.CreateDirectory(defaultDir);
            }
            catch
            {
            }
        };

        await dialog.ShowAsync();

        // This runs whichever button closed the dialog, including "later", so the prompt is not
        // shown on the next start.
        _state.Settings.GameDirectoryConfigured = true;
        _state.Config.Save();
        await _state.RefreshVersionsAsync(false);
    }

    public async Task<bool> ConfirmAsync(string title, string message, string primaryText = "确定", bool danger = false)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 21 },
            PrimaryButtonText = primaryText,
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Returns true only for the primary button. Closing or cancelling returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public async Task ShowMessageAsync(string title, string message, string buttonText = "知道了")
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 21 },
            CloseButtonText = buttonText,
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }

    /// <summary>在右上角显示一条会自动消失的提示条。</summary>
    public void Toast(string title, string message, ToastKind kind = ToastKind.Info)
    {
        // May be called from any thread. Calls made off the UI thread are re-queued onto it.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => Toast(title, message, kind));
            return;
        }

        // Success and Error map to their own severities. Every other kind is shown as
        // informational.
        var bar = new InfoBar
        {
            Severity = kind switch
            {
                ToastKind.Success => InfoBarSeverity.Success,
                ToastKind.Error => InfoBarSeverity.Error,
                _ => InfoBarSeverity.Informational,
            },
            Title = title,
            Message = message,
            IsOpen = true,
            IsClosable = true,
            Width = 360,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ToastPanel.Children.Add(bar);
        // Closing a toast by hand removes it from the panel, so the automatic dismissal below
        // finds it gone.
        bar.CloseButtonClick += (_, _) => ToastPanel.Children.Remove(bar);
        _ = DismissToastAsync(bar);
    }

    private async Task DismissToastAsync(InfoBar bar)
    {
        // Each toast is removed about 4.5 seconds after it is shown, unless it was closed first.
        await Task.Delay(4500);
        if (!ToastPanel.Children.Contains(bar))
            return;

        // The continuation after the delay may not be on the UI thread, so thread access is
        // checked again before touching the panel.
        if (DispatcherQueue.HasThreadAccess)
        {
            bar.IsOpen = false;
            ToastPanel.Children.Remove(bar);
        }
        else
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                bar.IsOpen = false;
                ToastPanel.Children.Remove(bar);
            });
        }
    }
}
