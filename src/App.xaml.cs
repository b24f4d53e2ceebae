/*
 * Prepares the app before any window exists: the constructor loads client identifiers, builds the
 * shared state and hooks three error handlers that log rather than crash. Launch then takes a
 * named mutex so only the first copy opens the main window.
 */
using System;

using MicLauncher.Services;

using Microsoft.UI.Xaml;

namespace MicLauncher
{
    /// <summary>
    /// 应用入口。
    /// </summary>
    public partial class App : Microsoft.UI.Xaml.Application
    {
        private static System.Threading.Mutex? _instanceMutex;

        public static AppState State { get; private set; } = null!;

        public static MainWindow Shell { get; private set; } = null!;

        public App()
        {
            InitializeComponent();

            ClientIdCatalog.Load();
            State = new AppState();

            UnhandledException += static (_, e) =>
            {
                Log.Error("WinUI 未处理异常", e.Exception);
                // Marking it handled keeps the app running after the error is logged.
                e.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    Log.Error("后台未处理异常", ex);
                }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += static (_, e) =>
            {
                Log.Error("未观察的异步异常", e.Exception);
                // Marking it observed stops the runtime from escalating it.
                e.SetObserved();
            };
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // 单实例。
            _instanceMutex = new System.Threading.Mutex(true, @"Local\MicLauncher.SingleInstance", out bool first);
            // When another process in this session already owns the name, this copy exits with
            // Shell never set.
            if (!first)
            {
                Log.Info("检测到已有实例在运行，本次启动退出。");
                Exit();
                return;
            }

            Shell = new MainWindow();
            Shell.Activate();
        }
    }
}
