/*
 * Appends timestamped, level-tagged lines to launcher.log in the log directory and raises
 * LineWritten for each line. When a write pushes the file past 4 MiB, it is renamed to
 * launcher.log.old, replacing any earlier one, so at most two log files exist.
 */
namespace MicLauncher.Services;

public static class Log
{
    static readonly object Gate = new();
    static readonly string FilePath = Path.Combine(ConfigService.LogDirectory, "launcher.log");

    public static event Action<string>? LineWritten;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", ex is null ? message : $"{message}\r\n{ex}");
    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message}\r\n{ex}");
    public static void Game(string message) => Write("GAME", message);

    static void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
        try
        {
            // The lock serialises the append, the size check and the rename across threads.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > 4 * 1024 * 1024)
                    File.Move(FilePath, FilePath + ".old", true);
            }
        }
        catch { }
        // Handlers run outside the lock, and both file errors and handler errors are swallowed, so
        // logging never throws to callers.
        try { LineWritten?.Invoke(line); } catch { }
    }
}
