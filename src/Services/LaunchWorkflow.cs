/*
 * Drives one game launch: it stops early if there is no playable account, downloads the version if
 * needed, checks the configured Java against the version's required major and, if that check
 * fails, lets the user auto-install, pick a java.exe or cancel, and then starts the game. One task
 * card tracks the launch, and the Java sub-flows hide it and show their own. Settings.JavaPath is
 * the shared state: the install and pick paths write it, and the launch path re-checks it
 * afterwards. RunAsync reports problems and returns false rather than throwing.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MicLauncher.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MicLauncher.Services;

public static class LaunchWorkflow
{
    /// <summary>
    /// Outcome of the missing-Java dialog; any dialog result other than the two action buttons
    /// becomes Cancel.
    /// </summary>
    enum JavaChoice
    {
        Cancel,
        AutoInstall,
        Manual,
    }

    /// <summary>
    /// Returns true only after the game was launched and recorded; returns false when the account
    /// needs refreshing, when Java handling is cancelled or fails, or when any step throws.
    /// </summary>
    public static async Task<bool> RunAsync(AppState state, MainWindow shell, InstalledVersion version)
    {
        var task = shell.ShowTaskProgress("正在启动游戏", true, "正在准备…");
        try
        {
            var account = state.PlayableAccount;
            // With no playable account the user is sent to the accounts page, and the card is
            // completed rather than left running.
            if (account is null)
            {
                shell.Toast("账户需要刷新", "微软账户已过期，请重新登录。", ToastKind.Warning);
                shell.NavigateAccounts();
                task.Complete("等待刷新账户");
                return false;
            }

            if (version.NeedsDownload)
            {
                task.Report("先获取版本信息", 1);
                await state.Installer.InstallAsync(version, p =>
                {
                    // Byte and speed parts become empty strings when their counters are zero, and
                    // the Where filter drops them so the detail shows no blank fields.
                    var bytes = p.BytesTotal > 0 ? $"{p.BytesDone / 1024.0 / 1024:0.0} / {p.BytesTotal / 1024.0 / 1024:0.0} MB" : "";
                    var speed = p.BytesPerSecond > 0 ? $"  ·  {p.BytesPerSecond / 1024.0 / 1024:0.0} MB/s" : "";
                    var detail = string.Join("   ", new[] { p.Detail, bytes, speed }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    // Download progress fills 5 to 70 on the card, leaving room for the later
                    // steps at 76 and above; for example, Fraction 0.5 gives 5 + 32.5 = 37.5.
                    task.Report(p.Stage, 5 + p.Fraction * 65, detail);
                }, task.Token);
                state.RefreshVersions();
            }
            task.Report("整理最终沉浸式启动参数", 76);

            // 检查已选 Java 是否够版本所需；不够时弹出处理窗口（自动装 / 手动选 / 取消）。
            var resolved = await state.Installer.ResolveAsync(version);
            // The required Java major comes from the resolved version data, so it is known only
            // after ResolveAsync.
            var required = resolved.JavaMajor;
            var java = state.Java.Check(state.Settings.JavaPath, required);
            if (!java.Ok)
            {
                switch (await PromptJavaMissingAsync(shell, java.Java, required))
                {
                    case JavaChoice.AutoInstall:
                        // The launch card is hidden because the install shows its own task card;
                        // if the sub-flow fails, RunAsync returns false with the launch card still
                        // hidden.
                        task.Hide();
                        if (!await InstallJavaWithTaskAsync(state, shell, required)) return false;
                        java = state.Java.Check(state.Settings.JavaPath, required); // 已在安装过程中保存为自动选择
                        break;
                    case JavaChoice.Manual:
                        task.Hide();
                        if (!await PickManualJavaAsync(state, shell, required)) return false;
                        // The re-check reads the path that PickManualJavaAsync has just saved into
                        // settings.
                        java = state.Java.Check(state.Settings.JavaPath, required);
                        break;
                    default:
                        shell.Toast("已取消启动", "需要先安装或选择 Java。", ToastKind.Warning);
                        task.Complete("已取消启动");
                        return false;
                }
                if (!java.Ok) throw new InvalidOperationException($"所选 Java 仍不满足此版本需要的 Java {required}。");
            }

            // progressValue is captured by the callback below so that unmatched messages can
            // advance from the last value.
            var progressValue = 80.0;
            task.Reconfigure("正在启动游戏", true);
            task.Report("已完成启动前准备", 80, $"将沉浸式直接唤起 {version.DisplayName}");
            var result = await state.Launch.LaunchAsync(version, account, text =>
            {
                // Keywords are tested in this order and the first match wins; an unmatched message
                // adds 3, capped at 98, so after the 94 step two unknown messages give 97 and then
                // 98, and only a started message reaches 100.
                progressValue = text.Contains("登录") ? 76
                    : text.Contains("解析") ? 80
                    : text.Contains("Java") ? 84
                    : text.Contains("本地库") ? 88
                    : text.Contains("启动 Minecraft") ? 94
                    : text.Contains("已启动") ? 100 : Math.Min(98, progressValue + 3);
                task.Report(text, progressValue, version.DisplayName);
            }, task.Token);
            state.RecordLaunch(version);
            task.Complete("游戏已启动", version.DisplayName);
            // Not awaited; the argument is milliseconds with a floor of 45000, so a 10-second
            // delay setting gives 35000, raised to 45000, while 30 gives 30000 + 25000 = 55000.
            _ = shell.RequestSilentWindowAsync(Math.Max(45000, state.Settings.CloseLauncherDelaySeconds * 1000 + 25000));
            shell.ShowLaunchNotice("已启动", version.DisplayName);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("启动失败", ex);
            // The bar stays at its current value so the card shows where the launch stopped, and the
            // card is failed so it no longer shows as running.
            task.Report($"启动失败：{ex.Message}", task.CurrentValue, "详细错误已写入日志");
            task.Fail($"启动失败：{ex.Message}");
            await shell.ShowMessageAsync("启动失败", ex.Message + "\r\n\r\n详细错误已写入日志。", "知道了");
            return false;
        }
    }

    /// <summary>
    /// A null current means no runtime was detected; otherwise the detected version is below
    /// required, and the message says which case applies.
    /// </summary>
    static async Task<JavaChoice> PromptJavaMissingAsync(MainWindow shell, JavaInfo? current, int required)
    {
        var found = current is null ? "当前没有检测到任何 Java 运行时" : $"当前检测到 {current.Display}，低于该版本需要的 Java {required}";
        var panel = new StackPanel { Spacing = 10, MinWidth = 470 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{found}。\r\n\r\n可以自动下载 Azul Zulu JRE（进度显示在右下角任务卡片，不会阻塞启动器）；也可以在启动器外手动安装 Java，再用下面的按钮选回它的 java.exe。",
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
        });
        var adoptium = new HyperlinkButton { Content = "打开 Adoptium 下载页（手动安装）", Padding = new Thickness(0) };
        // Clicking the link does not close the dialog, so the user can still pick the secondary
        // button afterwards.
        adoptium.Click += (_, _) => OpenUrl("https://adoptium.net/temurin/releases/?os=windows&arch=x64&package=jre");
        panel.Children.Add(adoptium);

        var dlg = new ContentDialog
        {
            XamlRoot = shell.XamlRoot,
            Title = $"未检测到 Java {required}",
            Content = panel,
            PrimaryButtonText = $"自动安装 Java {required}",
            SecondaryButtonText = "手动选择已安装的 Java…",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dlg.ShowAsync();
        // Primary maps to auto-install and Secondary to manual selection; Close or any other
        // dismissal gives Cancel.
        return result switch { ContentDialogResult.Primary => JavaChoice.AutoInstall, ContentDialogResult.Secondary => JavaChoice.Manual, _ => JavaChoice.Cancel };
    }

    /// <summary>
    /// Returns true only when the chosen file probes as Java with a major of at least required; the
    /// path is then saved and Java is rescanned.
    /// </summary>
    static async Task<bool> PickManualJavaAsync(AppState state, MainWindow shell, int required)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        picker.FileTypeFilter.Add(".exe");
        try
        {
            // WinUI 3 desktop pickers need the owner window handle before use; a failure here ends
            // with a message instead of reaching RunAsync's catch.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(shell));
        }
        catch (Exception ex)
        {
            Log.Warn("打开 Java 选择器失败", ex);
            await shell.ShowMessageAsync("无法打开文件选择器", ex.Message, "知道了");
            return false;
        }

        var file = await picker.PickSingleFileAsync();
        if (file is null) return false; // 取消：回到提示，保留用户的其他选择

        // A null probe means no version could be read from the file, for example from a non-Java
        // executable.
        var probed = await JavaService.ProbeAsync(file.Path);
        if (probed is null)
        {
            await shell.ShowMessageAsync("不是有效的 Java", "无法从该文件读取 Java 版本信息，请选择 java.exe 或 javaw.exe。\r\n\r\n" + file.Path, "知道了");
            return false;
        }
        // For example, with required 21 a probed major of 17 is rejected, while 21 or higher is
        // accepted.
        if (probed.Major < required)
        {
            await shell.ShowMessageAsync("Java 版本过低", $"该 Java 是 {probed.Display}，低于此版本需要的 Java {required} 或更高版本。", "知道了");
            return false;
        }

        // The normalised path is persisted through Config before the rescan, and the caller then
        // re-checks Settings.JavaPath.
        state.Settings.JavaPath = JavaService.NormalizeJavaPath(file.Path);
        state.Config.Save();
        await state.ScanJavaAsync();
        shell.Toast("已选用手动指定的 Java", probed.Display, ToastKind.Success);
        return true;
    }

    static void OpenUrl(string url)
    {
        // UseShellExecute makes the OS open the URL with its default handler; failures are only
        // logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("打开链接失败", ex); }
    }

    /// <summary>
    /// 下载并安装指定版本的 Java（优先 Azul Zulu JRE）。进度显示在右下角任务卡片，
    /// 支持取消；取消时清掉半截下载。成功后用 ScanJavaAsync 重新扫描并保存结果。
    /// </summary>
    public static async Task<bool> InstallJavaWithTaskAsync(AppState state, MainWindow shell, int major)
    {
        var task = shell.ShowTaskProgress($"正在安装 Java {major}", true, "正在准备下载…");
        // Progress<T> posts each report to the context captured when it is constructed, and
        // Fraction maps straight onto 0 to 100.
        var progress = new Progress<JavaInstallProgress>(p =>
        {
            // When the total is unknown only the downloaded size shows, for example 5,242,880
            // bytes gives 5.0 MB; with nothing downloaded the part is empty and filtered out.
            var bytes = p.BytesTotal > 0 ? $"{p.BytesDone / 1024.0 / 1024:0.0} / {p.BytesTotal / 1024.0 / 1024:0.0} MB" : p.BytesDone > 0 ? $"{p.BytesDone / 1024.0 / 1024:0.0} MB" : "";
            var speed = p.BytesPerSecond > 0 ? $"  ·  {p.BytesPerSecond / 1024.0 / 1024:0.0} MB/s" : "";
            var detail = string.Join("   ", new[] { p.Detail, bytes, speed }.Where(x => !string.IsNullOrWhiteSpace(x)));
            task.Report(p.Stage, p.Fraction * 100.0, detail);
        });
        try
        {
            // task.Token lets the card's cancel action stop the install.
            var info = await state.Java.InstallJavaRuntimeAsync(major, progress, task.Token);
            await state.ScanJavaAsync(); // 会把检测结果保存进设置
            task.Complete("Java 安装完成", info.Display);
            shell.Toast("Java 安装完成", info.Display, ToastKind.Success);
            return true;
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException, so cancellations
            // raised by HTTP calls land here as well.
            task.Hide();
            state.Java.CleanupPartialDownloads();
            shell.Toast("已取消 Java 安装", "已删除未完成的下载残片。", ToastKind.Info);
            return false;
        }
        catch (Exception ex) when (task.Token.IsCancellationRequested) // 取消发生在删临时文件这类非取消成员里：别当错误弹窗
        {
            Log.Info($"Java 安装取消：{ex.GetType().Name}");
            task.Hide();
            state.Java.CleanupPartialDownloads();
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("自动安装 Java 失败", ex);
            task.Hide();
            await shell.ShowMessageAsync("Java 安装失败", ex.Message, "知道了");
            return false;
        }
    }
}
