using MicLauncher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MicLauncher.Views
{
    public sealed partial class TasksPage : UserControl, IRefreshablePage
    {
        private readonly AppState _state = App.State;

        public TasksPage()
        {
            InitializeComponent();
            TaskList.ItemsSource = _state.Tasks.Items;
            _state.Tasks.Changed += (_, _) => Refresh();
            Refresh();
        }

        public Task OnShownAsync()
        {
            Refresh();
            return Task.CompletedTask;
        }

        private void Refresh()
        {
            var items = _state.Tasks.Items;
            var running = items.Count(x => x.IsRunning);
            var finished = items.Count(x => x.IsFinished);
            var failed = items.Count(x => x.IsFailed);

            EmptyPanel.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TaskList.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            TaskSubtitle.Text = items.Count == 0
                ? "下载、安装与启动任务都会出现在这里。"
                : running > 0
                    ? $"{running} 个任务进行中，共 {items.Count} 个{(failed > 0 ? $"，{failed} 个失败可继续。" : "。")}"
                    : failed > 0
                        ? $"共 {items.Count} 个任务，{failed} 个失败，可点「继续」重试。"
                        : $"共 {items.Count} 个任务，全部已结束。";
            ClearFinishedButton.Visibility = finished > 0 ? Visibility.Visible : Visibility.Collapsed;
            CancelAllButton.Visibility = running > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TaskRetry_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TaskItem task)
                _state.Tasks.Retry(task);
        }

        private void TaskCancel_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TaskItem task)
                _state.Tasks.Cancel(task);
        }

        private void TaskRemove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TaskItem task)
                _state.Tasks.RemoveItem(task);
        }

        private void ClearFinished_Click(object sender, RoutedEventArgs e)
        {
            _state.Tasks.ClearFinished();
        }

        private void CancelAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var task in _state.Tasks.Items.Where(x => x.IsRunning).ToList())
                _state.Tasks.Cancel(task);
        }
    }
}
