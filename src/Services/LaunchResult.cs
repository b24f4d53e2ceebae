using System.Diagnostics;

namespace MicLauncher.Services;

/// <summary>
/// Launch result holding Java path, log path, and active process.
/// </summary>
public sealed class LaunchResult
{
	public Process? Process { get; set; }
	public string LogPath { get; set; } = "";
	public string JavaPath { get; set; } = "";
}
