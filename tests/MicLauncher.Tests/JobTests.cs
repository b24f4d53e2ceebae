// One test a job, through the services as AppState joins them, against the stand-ins in stubs/.
using System.IO.Compression;
using System.Text.Json;
using MicLauncher.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MicLauncher.Tests;

public sealed class JobTests : IClassFixture<JobTests.Env>
{
    public sealed class Env : IDisposable
    {
        public Stub Stub { get; } = new();
        public AppState State { get; }

        public Env()
        {
            ClientIdCatalog.Load();
            State = new AppState();
            State.Settings.GameDirectory = Path.Combine(Setup.Temp, "game");
            State.Settings.JavaPath = Setup.StubJava;
            State.Settings.MemoryMb = 3072;
            Stub.Route(State.Settings);
            typeof(App).GetProperty(nameof(App.State))!.SetValue(null, State);
        }

        public void Dispose() => Stub.Dispose();
    }

    readonly Env _env;
    AppState State => _env.State;

    public JobTests(Env env) => _env = env;

    [Fact]
    public void SettingsSurviveSaveAndReload()
    {
        State.Settings.JvmArguments = "-XX:+UseG1GC";
        State.Config.Save();
        Assert.Equal("-XX:+UseG1GC", new ConfigService().Settings.JvmArguments);
    }

    [Fact]
    public void LogAppendsLinesAndRollsOverPastFourMiB()
    {
        var file = Path.Combine(ConfigService.LogDirectory, "launcher.log");
        var lines = new List<string>();
        Action<string> seen = lines.Add;
        Log.LineWritten += seen;
        try
        {
            Log.Info("你好");
            Assert.EndsWith("[INFO] 你好", Assert.Single(lines));
            Assert.Contains(lines[0], File.ReadAllText(file));
            Log.Warn(new string('x', 4 * 1024 * 1024));
            Log.Info("after");
            Assert.Contains("[WARN] xxx", File.ReadAllText(file + ".old"));
            Assert.EndsWith("[INFO] after" + Environment.NewLine, File.ReadAllText(file));
            Assert.True(new FileInfo(file).Length < 1024);
        }
        finally { Log.LineWritten -= seen; }
    }

    [Fact]
    public async Task DownloadWritesThroughPartFileAndReportsBytes()
    {
        var target = Path.Combine(Setup.Temp, "dl", "manifest.json");
        long bytes = 0;
        await HttpService.DownloadFileAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", target, n => bytes += n);
        Assert.True(File.Exists(target));
        Assert.False(File.Exists(target + ".part"));
        Assert.Equal(new FileInfo(target).Length, bytes);
        await Assert.ThrowsAsync<ApiException>(() => HttpService.DownloadFileAsync(_env.Stub.Base + "/nothing", target + "2"));
        Assert.False(File.Exists(target + "2"));
    }

    [Fact]
    public async Task InstallResolveLaunchAndDeleteVersion()
    {
        var version = new InstalledVersion { Id = "1.20.1", NeedsDownload = true };
        await State.Installer.InstallAsync(version, null);
        await State.RefreshVersionsAsync(true);
        var installed = Assert.Single(State.InstalledVersions, x => x.Id == "1.20.1");
        Assert.False(installed.NeedsDownload);

        var resolved = await State.Installer.ResolveAsync(installed);
        Assert.Equal(17, resolved.JavaMajor);
        Assert.DoesNotContain(resolved.Libraries, x => x.Name.Contains("mac-only"));
        var account = State.AddOfflineAccount("Alex");
        var args = State.Launch.BuildArguments(resolved, account);
        var classpath = args[args.IndexOf("-cp") + 1];
        Assert.Contains(resolved.ClientJar, classpath);
        Assert.Contains("lib-1.0.jar", classpath);
        Assert.Equal("-Xmx3072m", args[0]);
        Assert.Equal("Alex", args[args.IndexOf("--username") + 1]);
        Assert.DoesNotContain("--demo", args);
        Assert.Contains("net.minecraft.client.main.Main", args);

        await State.ScanJavaAsync();
        Assert.True(State.Java.Check(State.Settings.JavaPath, 17).Ok);
        Assert.False(State.Java.Check(State.Settings.JavaPath, 99).Ok);
        var messages = new List<string>();
        var result = await State.Launch.LaunchAsync(installed, account, messages.Add);
        await result.Process!.WaitForExitAsync();
        await Task.Delay(300);
        Assert.Contains("Alex", await File.ReadAllTextAsync(result.LogPath));
        Assert.Contains("游戏已启动", messages);

        await State.Versions.DeleteVersionAsync("1.20.1");
        await State.RefreshVersionsAsync(true);
        Assert.DoesNotContain(State.InstalledVersions, x => x.Id == "1.20.1");
    }

    [Fact]
    public async Task VersionListFollowsGameDirectoryChange()
    {
        var game = State.Settings.GameDirectory;
        try
        {
            foreach (var id in new[] { "a", "b" })
            {
                State.Settings.GameDirectory = Path.Combine(Setup.Temp, "game-" + id);
                Directory.CreateDirectory(State.Versions.VersionDirectory(id));
                File.WriteAllText(Path.Combine(State.Versions.VersionDirectory(id), id + ".json"), "{}");
                await State.RefreshVersionsAsync(false);
                Assert.Equal(id, Assert.Single(State.InstalledVersions).Id);
            }
        }
        finally { State.Settings.GameDirectory = game; }
    }

    [Fact]
    public async Task ImportModrinthModpack()
    {
        var pack = Path.Combine(Setup.Temp, "pack.mrpack");
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
        {
            var mod = (await new CommunityService().GetFilesAsync(new CommunityItem { Source = "modrinth", Id = "gvQqBUqZ" }, "", ""))[0];
            var index = new { name = "My Pack", dependencies = new Dictionary<string, string> { ["minecraft"] = "1.20.1" },
                files = new object[] { new { path = "mods/" + mod.FileName, downloads = new[] { mod.Url } },
                    new { path = "mods/server.jar", downloads = new[] { _env.Stub.Base + "/nothing" }, env = new { client = "unsupported" } } } };
            using (var w = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open())) w.Write(JsonSerializer.Serialize(index));
            using (var w = new StreamWriter(zip.CreateEntry("client-overrides/config/a.txt").Open())) w.Write("client");
            using (var w = new StreamWriter(zip.CreateEntry("overrides/config/a.txt").Open())) w.Write("x");
            using (var w = new StreamWriter(zip.CreateEntry("overrides/../../escape.txt").Open())) w.Write("x");
        }
        var version = await State.Versions.ImportModpackAsync(pack, null, default);
        var dir = State.Versions.VersionDirectory(version.Id);
        Assert.Equal("My Pack", version.Id);
        Assert.True(File.Exists(Path.Combine(dir, "mods", "lithium-1.0.jar")));
        Assert.Equal("client", File.ReadAllText(Path.Combine(dir, "config", "a.txt")));
        Assert.True(File.Exists(Path.Combine(dir, ".mic-pack")));
        Assert.False(File.Exists(Path.Combine(State.Settings.GameDirectory, "escape.txt")));
        Assert.Contains("\"inheritsFrom\":\"1.20.1\"", File.ReadAllText(version.VersionJson));
    }

    [Fact]
    public async Task FailedModpackImportRetriesInSameFolderWithoutDownloadingAgain()
    {
        var mod = (await new CommunityService().GetFilesAsync(new CommunityItem { Source = "modrinth", Id = "gvQqBUqZ" }, "", ""))[0];
        var pack = Path.Combine(Setup.Temp, "retry.mrpack");
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open()))
            w.Write(JsonSerializer.Serialize(new { name = "Retry Pack", dependencies = new Dictionary<string, string> { ["minecraft"] = "1.20.1" },
                files = new[] { new { path = "mods/a.jar", downloads = new[] { mod.Url } },
                    new { path = "mods/b.jar", downloads = new[] { "https://cdn.modrinth.com" + new Uri(mod.Url).AbsolutePath } } } }));
        var dir = State.Versions.VersionDirectory("Retry Pack");
        var first = Path.Combine(dir, "mods", "a.jar");
        HttpService.HostOverrides["cdn.modrinth.com"] = _env.Stub.Base + "/nothing";
        try
        {
            await Assert.ThrowsAsync<ApiException>(() => State.Versions.ImportModpackAsync(pack, null, default));
            Assert.DoesNotContain(State.Versions.List(), x => x.Id == "Retry Pack");
            Assert.Contains("Retry Pack", State.Versions.SkippedVersions);
            File.SetLastWriteTimeUtc(first, new DateTime(2020, 1, 1));
            HttpService.HostOverrides["cdn.modrinth.com"] = _env.Stub.Base;
            Assert.Equal("Retry Pack", (await State.Versions.ImportModpackAsync(pack, null, default)).Id);
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(first));
            Assert.True(File.Exists(Path.Combine(dir, "mods", "b.jar")));
            Assert.Contains(State.Versions.List(), x => x.Id == "Retry Pack");
        }
        finally { HttpService.HostOverrides.Remove("cdn.modrinth.com"); }
    }

    [Fact]
    public async Task ResourceChangesApplyAndRollBackOnCancel()
    {
        var dir = State.Versions.VersionDirectory("res");
        Directory.CreateDirectory(Path.Combine(dir, "mods"));
        File.WriteAllText(Path.Combine(dir, "mods", "old.jar"), "old");
        Directory.CreateDirectory(Path.Combine(State.Settings.GameDirectory, "mods"));
        File.WriteAllText(Path.Combine(State.Settings.GameDirectory, "mods", "new.jar"), "new");
        var version = new InstalledVersion { Id = "res" };
        using var cts = new CancellationTokenSource();
        var progress = new SyncProgress(_ => cts.Cancel());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => State.Versions.ApplyVersionResourceChangesAsync(
            version, ["mods/old.jar"], ["mods/new.jar"], new HashSet<string> { "mods/new.jar" }, progress, cts.Token));
        Assert.True(File.Exists(Path.Combine(dir, "mods", "old.jar")));
        Assert.False(File.Exists(Path.Combine(dir, "mods", "new.jar")));

        var result = await State.Versions.ApplyVersionResourceChangesAsync(
            version, ["mods/old.jar"], ["mods/new.jar"], new HashSet<string> { "mods/new.jar" }, null, default);
        Assert.Equal(new ResourceChangeResult(1, 1), result);
        Assert.False(File.Exists(Path.Combine(dir, "mods", "old.jar")));
        Assert.True(File.Exists(Path.Combine(dir, "mods", "new.jar")));
        Assert.Single(Directory.GetFileSystemEntries(dir));
    }

    sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    [Fact]
    public void OfflineAccountsAreAddedRefusedRemovedAndSelected()
    {
        var changes = 0;
        State.AccountsChanged += (_, _) => changes++;
        Assert.Throws<ArgumentException>(() => State.AddOfflineAccount("  "));
        var a = State.AddOfflineAccount("Notch");
        var b = State.AddOfflineAccount("Jeb");
        State.SelectedAccount = a;
        var saved = new ConfigService().Settings;
        Assert.Equal(a.Id, saved.SelectedAccountId);
        Assert.Contains(saved.Accounts, x => x.Name == "Jeb" && !x.IsMicrosoft);
        State.RemoveAccount(a);
        Assert.DoesNotContain(new ConfigService().Settings.Accounts, x => x.Id == a.Id);
        Assert.NotEqual(a, State.SelectedAccount);
        Assert.Same(State.PlayableAccount, State.SelectedAccount);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task MicrosoftSignInThroughDeviceCode()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => MicrosoftAuth.RequestDeviceCodeAsync(""));
        var code = await MicrosoftAuth.RequestDeviceCodeAsync("00000000-0000-0000-0000-000000000001");
        var result = await MicrosoftAuth.WaitForSignInAsync("00000000-0000-0000-0000-000000000001", code);
        Assert.Equal("Steve", result.Name);
        Assert.EndsWith("/skins/Steve.png", result.SkinUrl);
        await Assert.ThrowsAsync<AuthenticationExpiredException>(() =>
            MicrosoftAuth.WaitForSignInAsync(result.ClientId, new DeviceCodeInfo { DeviceCode = "unknown", Interval = 1 }));
    }

    [Fact]
    public Task SkinFromStandInGivesAvatar() => Ui.Run(async () =>
    {
        var account = new Account { Id = "skin-test", Name = "Steve", IsMicrosoft = true, SkinUrl = _env.Stub.Base + "/skins/Steve.png" };
        Assert.True(await State.Skins.LoadAvatarAsync(account));
        Assert.IsType<BitmapImage>(account.Avatar);
        var offline = new Account { Id = "no-skin", Name = "Alex" };
        Assert.False(await State.Skins.LoadAvatarAsync(offline));
        Assert.IsType<BitmapImage>(offline.Avatar);
    });

    [Fact]
    public Task TaskListShowsStateAndButtons() => Ui.Run(() =>
    {
        var page = new TasksPage();
        var task = State.Tasks.Start("安装 1.20.1", true, "准备中");
        var row = (FrameworkElement)((ListView)page.FindName("TaskList")).ItemTemplate.LoadContent()!;
        row.DataContext = State.Tasks.Items[0];
        string Shown() => string.Join("|", Descendants(row).Where(x => x.Visibility == Visibility.Visible)
            .Select(x => x is TextBlock t ? t.Text : (x as ContentControl)?.Content as string).Where(x => !string.IsNullOrEmpty(x)));
        Assert.Equal("安装 1.20.1|准备中|取消|移除", Shown());
        task.Fail("下载失败", () => Task.CompletedTask);
        Assert.Equal("安装 1.20.1|已失败|下载失败|继续|移除", Shown());
        State.Tasks.Retry(State.Tasks.Items[0]);
        Assert.Equal("安装 1.20.1|已重试|移除", Shown());
        Assert.Equal(Visibility.Visible, ((Button)page.FindName("ClearFinishedButton")).Visibility);
        State.Tasks.ClearFinished();
        Assert.Empty(State.Tasks.Items);
    });

    static IEnumerable<UIElement> Descendants(UIElement element) =>
        element is Panel panel ? panel.Children.SelectMany(Descendants).Prepend(element) : [element];

    [Fact]
    public async Task ManifestListsVersionsFilteredByType()
    {
        var manifest = await State.Installer.GetManifestAsync();
        Assert.Equal(["1.20.1", "1.19.4"], DownloadPage.FilterByType(manifest, "release").Select(x => x.Id));
        Assert.Equal("b1.7.3", Assert.Single(DownloadPage.FilterByType(manifest, "old")).Id);
    }

    [Fact]
    public async Task InstallFromBmclapiWithOnlyItsHostRouted()
    {
        var game = State.Settings.GameDirectory;
        State.Settings.DownloadSource = "BMCLAPI";
        State.Settings.GameDirectory = Path.Combine(Setup.Temp, "bmclapi");
        HttpService.HostOverrides = new Dictionary<string, string> { ["bmclapi2.bangbang93.com"] = _env.Stub.Base };
        try
        {
            await State.Installer.InstallAsync(new InstalledVersion { Id = "1.19.4" });
            var resolved = await State.Installer.ResolveAsync("1.19.4");
            Assert.True(File.Exists(resolved.ClientJar));
            Assert.True(File.Exists(Path.Combine(State.Settings.GameDirectory, "libraries", "org", "stub", "lib", "1.0", "lib-1.0.jar")));
            Assert.Single(Directory.GetFiles(Path.Combine(State.Settings.GameDirectory, "assets", "objects"), "*", SearchOption.AllDirectories));
        }
        finally
        {
            (State.Settings.DownloadSource, State.Settings.GameDirectory) = ("Official", game);
            _env.Stub.Route(State.Settings);
        }
    }

    [Theory]
    [InlineData("modrinth", "AANobbMI", "P7dR8mSH")]
    [InlineData("curseforge", "394468", "306612")]
    public async Task CommunitySearchFilesAndDependencies(string source, string id, string dependency)
    {
        var community = new CommunityService();
        var item = Assert.Single(await community.SearchAsync(source, "mod", "sodium", "1.20", "fabric"));
        Assert.Equal(id, item.Id);
        Assert.Equal("Fabric 1.20+", item.Compatibility);
        var file = Assert.Single(await community.GetFilesAsync(item, "1.20.1", "fabric"));
        Assert.Equal("sodium-1.0.jar", file.FileName);
        var dep = Assert.Single(await community.ResolveDependencyNamesAsync(file));
        Assert.Equal((dependency, "Fabric API"), (dep.ProjectId, dep.Name));
    }

    [Fact]
    public async Task UpdateCheckFindsNewerReleaseAndDownloadsInstaller()
    {
        foreach (var source in new[] { "GitHub", "Official" })
        {
            State.Settings.UpdateSource = source;
            var info = await State.Updates.CheckAsync();
            Assert.Equal("2.0.0", info!.Version);
        }
        State.Settings.UpdateSource = "GitHub";
        var found = (await State.Updates.CheckAsync())!;
        var installer = found.Installer!;
        long last = 0;
        // The skin is served at another size than the installer's, so the first source fails.
        var withBrokenFirst = found with { Assets = [installer with { Url = _env.Stub.Base + "/skins/Steve.png", AltUrls = [installer.Url] }] };
        var path = await State.Updates.DownloadInstallerAsync(withBrokenFirst, new SyncInstallProgress(p => last = p.BytesDone));
        Assert.Equal(installer.Size, new FileInfo(path).Length);
        Assert.Equal(installer.Size, last);
    }

    [Fact]
    public async Task UpdateCheckFindsNoneWhenCurrentIsNewest()
    {
        using var old = new Stub("0.9.0");
        old.Route(State.Settings);
        try { Assert.Null(await State.Updates.CheckAsync()); }
        finally { _env.Stub.Route(State.Settings); }
    }

    sealed class SyncInstallProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }

    [Fact]
    public async Task JavaOnPathIsFound()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Setup.StubJava) + Path.PathSeparator + path);
        try { Assert.Contains(Setup.StubJava, (await new JavaService().ScanAsync("")).Select(x => x.Path)); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task JavaRuntimeDownloadsAndUnpacks()
    {
        var info = await State.Java.InstallJavaRuntimeAsync(21);
        Assert.Equal(21, info.Major);
        Assert.StartsWith(Path.Combine(ConfigService.RootDirectory, "java", "zulu-21"), info.Path);
        await State.ScanJavaAsync();
        Assert.True(State.Java.Check("", 21).Ok);
    }
}
