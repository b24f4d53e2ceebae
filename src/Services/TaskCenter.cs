/*
 * Keeps an observable list of background tasks for the interface. TaskCenter.Start puts a new
 * TaskItem at the top of Items and gives the worker a TaskProgressHandle whose callbacks report,
 * complete, fail or remove that item. Every change goes through OnUi, which runs it directly on
 * the UI thread or when no dispatcher is known, and otherwise queues it to the captured
 * DispatcherQueue. The user side calls Cancel, Retry, RemoveItem and ClearFinished, and Changed
 * fires after inserts, removals, completion, failure and cancel requests.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace MicLauncher.Services;

/// <summary>
/// State flags are set through TaskCenter, and each change also re-raises the Visibility properties
/// derived from them.
/// </summary>
public sealed class TaskItem : INotifyPropertyChanged
{
    private string _title, _status = "", _detail = "", _errorMessage = "";
    private double _progress;
    /// <summary>
    /// A new item starts running; IsFinished later marks both completed and failed items.
    /// </summary>
    private bool _isRunning = true, _isIndeterminate, _isFinished, _isFailed;
    /// <summary>
    /// Set by Fail and cleared by TaskCenter.Retry, so the same retry cannot be started twice.
    /// </summary>
    private Func<Task>? _retry;

    internal TaskItem(string id, string title, bool cancelable, CancellationTokenSource cancellation)
    {
        Id = id; _title = title; CanCancel = cancelable; Cancellation = cancellation;
    }
    public string Id { get; }
    public string Title { get => _title; internal set => Set(ref _title, value); }
    public bool CanCancel { get; }
    public string Status { get => _status; internal set => Set(ref _status, value); }
    public string Detail { get => _detail; internal set => Set(ref _detail, value); }
    public double Progress { get => _progress; internal set => Set(ref _progress, value); }
    public bool IsIndeterminate { get => _isIndeterminate; internal set => Set(ref _isIndeterminate, value); }
    public bool IsRunning { get => _isRunning; internal set => Set(ref _isRunning, value); }
    public bool IsFinished { get => _isFinished; internal set => Set(ref _isFinished, value); }
    public bool IsFailed { get => _isFailed; internal set => Set(ref _isFailed, value); }
    public string ErrorMessage { get => _errorMessage; internal set => Set(ref _errorMessage, value); }
    internal Func<Task>? Retry { get => _retry; set => Set(ref _retry, value); }
    /// <summary>
    /// These properties have no fields; bindings re-read them whenever Set raises their names.
    /// </summary>
    public Visibility CancelVisibility => IsRunning && CanCancel ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CloseVisibility => Visibility.Visible;
    public Visibility ProgressVisibility => IsIndeterminate ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SpinnerVisibility => IsIndeterminate && IsRunning ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ErrorVisibility => IsFailed ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RetryVisibility => IsFailed && Retry is not null ? Visibility.Visible : Visibility.Collapsed;
    internal CancellationTokenSource Cancellation { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Equal values raise nothing; otherwise the changed property and all six Visibility properties
    /// are announced, so derived bindings refresh without tracking which flag they depend on.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CancelVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloseVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SpinnerVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RetryVisibility)));
    }
}

public sealed class TaskCenter
{
    public ObservableCollection<TaskItem> Items { get; } = [];
    private DispatcherQueue? _dispatcher;
    public event EventHandler? Changed;
    public event EventHandler? TaskStarted;
    /// <summary>
    /// Scans Items on every call.
    /// </summary>
    public int RunningCount => Items.Count(x => x.IsRunning);

    /// <summary>
    /// Only the first dispatcher is kept; later calls are ignored.
    /// </summary>
    public void EnsureDispatcher(DispatcherQueue dispatcher) => _dispatcher ??= dispatcher;

    /// <param name="initialStatus">任务一开始就显示的状态文本。</param>
    public TaskProgressHandle Start(string title, bool cancelable, string initialStatus)
    {
        // Falls back to the calling thread's queue when EnsureDispatcher was not called; with no
        // queue at all, OnUi runs actions inline.
        _dispatcher ??= DispatcherQueue.GetForCurrentThread();
        var cts = new CancellationTokenSource();
        // Status is set before the item is added, so no listener sees it empty.
        var item = new TaskItem(Guid.NewGuid().ToString("N"), title, cancelable, cts) { Status = initialStatus };
        // Newest tasks go to index 0.
        OnUi(() => { Items.Insert(0, item); Changed?.Invoke(this, EventArgs.Empty); TaskStarted?.Invoke(this, EventArgs.Empty); });
        // Each callback closes over this item and posts to the UI thread, so a worker can call the
        // handle from any thread.
        return new TaskProgressHandle(cts.Token,
            (status, fraction, detail) => OnUi(() => Report(item, status, fraction, detail)),
            (status, detail) => OnUi(() => { Complete(item, status, detail); Changed?.Invoke(this, EventArgs.Empty); }),
            () => OnUi(() => RemoveItem(item)),
            (message, retry) => OnUi(() => { Fail(item, message, retry); Changed?.Invoke(this, EventArgs.Empty); }),
            // A hidden item is gone from the list, so a new one takes its place; a listed one is
            // renamed in place.
            (newTitle, newCancelable) =>
            {
                if (!Items.Contains(item)) return Start(newTitle, newCancelable, item.Status);
                OnUi(() => item.Title = newTitle);
                return null;
            });
    }
    public void Retry(TaskItem item)
    {
        if (item.Retry is null) return;
        var work = item.Retry;
        // Clearing Retry before starting hides the retry button and makes a second click return
        // early.
        item.Retry = null;
        item.Status = "正在重试…";
        // Not awaited; RunRetryAsync records any exception on the item itself.
        _ = RunRetryAsync(item, work);
    }
    private async Task RunRetryAsync(TaskItem item, Func<Task> work)
    {
        // ConfigureAwait(false) lets the rest run off the UI thread, which is why its item
        // updates go through OnUi. Once the work has run again the item is no longer failed.
        try { await work().ConfigureAwait(false); OnUi(() => { item.IsFailed = false; item.Status = "已重试"; Changed?.Invoke(this, EventArgs.Empty); }); }
        catch (Exception ex) { Log.Warn("重试任务失败", ex); OnUi(() => { item.Status = "重试失败"; item.ErrorMessage = ex.Message; }); }
    }
    public void Cancel(TaskItem item)
    {
        // 只取消令牌，终态转换由工作协程自己完成
        item.Cancellation.Cancel();
        // The item stays running until the worker calls Complete, Fail or Hide on its handle.
        OnUi(() => { item.Status = "正在取消…"; Changed?.Invoke(this, EventArgs.Empty); });
    }
    public void RemoveItem(TaskItem item)
    {
        OnUi(() =>
        {
            // A running worker still holds the token, so it is cancelled rather than disposed;
            // finished items already disposed theirs in Complete or Fail.
            if (item.IsRunning) item.Cancellation.Cancel();
            else try { item.Cancellation.Dispose(); } catch { }
            // Changed fires only if the item was still in the list, so a second removal stays
            // quiet.
            if (Items.Remove(item)) Changed?.Invoke(this, EventArgs.Empty);
        });
    }
    public void ClearFinished()
    {
        // ToList takes a copy because removing from Items while enumerating it would throw; failed
        // items count as finished and are removed too.
        OnUi(() => { foreach (var item in Items.Where(x => x.IsFinished).ToList()) Items.Remove(item); Changed?.Invoke(this, EventArgs.Empty); });
    }
    private static void Report(TaskItem item, string status, double fraction, string detail)
    {
        // A blank status or detail leaves the previous text in place.
        if (!string.IsNullOrWhiteSpace(status)) item.Status = status;
        if (!string.IsNullOrWhiteSpace(detail)) item.Detail = detail;
        // A negative fraction (the handle's default of -1) switches to the spinner; any other
        // value is clamped to 0–100, e.g. 150 becomes 100.
        if (fraction >= 0)
        {
            item.IsIndeterminate = false;
            item.Progress = Math.Clamp(fraction, 0, 100);
        }
        else if (item.IsRunning)
        {
            item.IsIndeterminate = true;
        }
    }
    private static void Complete(TaskItem item, string status, string detail)
    {
        // Progress is forced to 100 so the bar shows full.
        item.IsRunning = false; item.IsFinished = true; item.IsIndeterminate = false;
        item.Progress = 100; item.Status = status;
        if (!string.IsNullOrWhiteSpace(detail)) item.Detail = detail;
        try { item.Cancellation.Dispose(); } catch { }
    }
    private static void Fail(TaskItem item, string message, Func<Task>? retry)
    {
        // A failed item is also marked finished, so ClearFinished removes it.
        item.IsRunning = false; item.IsFinished = true; item.IsFailed = true;
        item.IsIndeterminate = false; item.ErrorMessage = message; item.Retry = retry;
        item.Status = "已失败";
        try { item.Cancellation.Dispose(); } catch { }
    }
    private void OnUi(Action action)
    {
        // Copied to a local so the null check and the use see the same dispatcher.
        var dispatcher = _dispatcher; if (dispatcher is null) { action(); return; }
        // On the UI thread the action runs synchronously; elsewhere it is queued and runs later.
        if (dispatcher.HasThreadAccess) action(); else dispatcher.TryEnqueue(() => action());
    }
}

/// <summary>
/// Worker-side view of one TaskItem: it holds only the token and the closures built by
/// TaskCenter.Start, so callers never touch the item directly.
/// </summary>
public sealed class TaskProgressHandle
{
    private Action<string, double, string> _report;
    private Action<string, string> _complete;
    private Action _hide;
    private Action<string, Func<Task>?> _fail;
    private Func<string, bool, TaskProgressHandle?> _reconfigure;

    internal TaskProgressHandle(
        CancellationToken token,
        Action<string, double, string> report,
        Action<string, string> complete,
        Action hide,
        Action<string, Func<Task>?> fail,
        Func<string, bool, TaskProgressHandle?> reconfigure)
    {
        Token = token; _report = report; _complete = complete; _hide = hide; _fail = fail; _reconfigure = reconfigure;
    }
    public CancellationToken Token { get; private set; }
    /// <summary>The last fraction reported, 0 before any.</summary>
    public double CurrentValue { get; private set; }
    /// <summary>
    /// Leaving out fraction shows an indeterminate spinner.
    /// </summary>
    public void Report(string status, double fraction = -1, string detail = "")
    {
        if (fraction >= 0) CurrentValue = fraction;
        _report(status, fraction, detail);
    }
    /// <summary>
    /// Retitles the card; after Hide it puts a new card (with a new token) in the list instead.
    /// </summary>
    public void Reconfigure(string title, bool cancelable)
    {
        if (_reconfigure(title, cancelable) is not { } fresh) return;
        Token = fresh.Token; _report = fresh._report; _complete = fresh._complete; _hide = fresh._hide; _fail = fresh._fail; _reconfigure = fresh._reconfigure;
    }
    public void Complete(string status, string detail = "") => _complete(status, detail);
    public void Fail(string message, Func<Task>? retry = null) => _fail(message, retry);
    /// <summary>
    /// Removes the item from the list; if it is still running, its token is cancelled.
    /// </summary>
    public void Hide() => _hide();
}
