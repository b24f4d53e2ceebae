// Test helpers: a fresh data root for the whole run, and the stand-in hosts of stubs/hosts.py
// started on a free port with every outside host pointed at it.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MicLauncher.Tests;

public static class Setup
{
    public static readonly string Temp = Directory.CreateTempSubdirectory("miclauncher-tests").FullName;
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static readonly string StubJava = Path.Combine(Repo, "stubs", "java.exe");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("MICLAUNCHER_HOME", Path.Combine(Temp, "home"));
        RuntimeHelpers.RunClassConstructor(typeof(Ui).TypeHandle);
    }
}

public sealed class Stub : IDisposable
{
    static readonly string[] Hosts =
    [
        "piston-meta.mojang.com", "bmclapi2.bangbang93.com", "api.modrinth.com", "api.curseforge.com", "api.azul.com", "github.com",
        "api.github.com", "www.miclauncher.example", "login.microsoftonline.com", "user.auth.xboxlive.com", "xsts.auth.xboxlive.com",
        "api.minecraftservices.com", "resources.download.minecraft.net", "piston-data.mojang.com", "libraries.minecraft.net",
    ];

    readonly Process _process;
    public string Base { get; }

    public Stub(string release = "2.0.0")
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Base = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(Setup.Repo, "stubs", "hosts.py"), port.ToString() } };
        psi.Environment["STUB_RELEASE"] = release;
        _process = Process.Start(psi)!;
        _process.StandardOutput.ReadLine();
    }

    /// <summary>Points every outside host of the given settings at this stub.</summary>
    public void Route(Settings settings)
    {
        foreach (var host in Hosts) settings.HostOverrides[host] = Base;
        HttpService.HostOverrides = settings.HostOverrides;
    }

    public void Dispose() => _process.Kill();
}

/// <summary>
/// Plays the part of Uno's host, which a Linux test process lacks: one UI thread that runs what the
/// dispatcher queues and whose awaits come back to it, and the Skia image codec for BitmapImage.
/// </summary>
public sealed class Ui : SynchronizationContext
{
    static readonly BlockingCollection<Action> Queue = [];
    static readonly Thread Thread = new(() =>
    {
        SetSynchronizationContext(new Ui());
        foreach (var action in Queue.GetConsumingEnumerable()) action();
    }) { IsBackground = true };

    static Ui()
    {
        const BindingFlags Hidden = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        var dispatcher = typeof(Microsoft.UI.Dispatching.DispatcherQueue).Assembly.GetType("Uno.UI.Dispatching.NativeDispatcher")!;
        dispatcher.GetField("HasThreadAccessOverride", Hidden)!.SetValue(null, new Func<bool>(() => Thread.CurrentThread == Thread));
        var dispatch = dispatcher.GetField("DispatchOverride", Hidden)!;
        dispatch.SetValue(null, typeof(Ui).GetMethod(nameof(Dispatch), Hidden)!
            .MakeGenericMethod(dispatch.FieldType.GetGenericArguments()[1]).CreateDelegate(dispatch.FieldType));
        typeof(Uno.UI.Composition.Drawing.ImageEncoderDecoder).GetMethod("SetCurrent", Hidden)!
            .Invoke(null, [Uno.UI.Composition.Skia.SkiaBackend.CreateImageDecoder()]);
        Thread.Start();
    }

    static void Dispatch<TPriority>(Action action, TPriority priority) => Queue.Add(action);

    public override void Post(SendOrPostCallback callback, object? state) => Queue.Add(() => callback(state));

    public static Task Run(Action work) => Run(() => { work(); return Task.CompletedTask; });

    /// <summary>Runs the work on the UI thread and waits for it.</summary>
    public static Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        Queue.Add(async () =>
        {
            try { await work(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }
}
