/*
 * Finds Java runtimes on a Windows machine, runs each one to read its version, picks one for a
 * required major version, and can download and install an Azul Zulu JRE. ScanAsync gathers
 * candidate executable paths from the preferred path, environment variables, the registry and
 * known install folders, probes each with ProbeAsync, and stores the sorted results in _candidates
 * under the _gate lock. ChooseBest and Check read only that stored snapshot, so they find nothing
 * until a scan has run. InstallJavaRuntimeAsync puts its runtime under the managed root, which
 * ScanAsync also searches, so a later scan lists it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using MicLauncher.Models;

namespace MicLauncher.Services;

/// <summary>
/// Java runtime discovery, version probing and managed runtime installation.
/// </summary>
public sealed class JavaService
{
	/// <summary>
	/// Results of the last scan, ordered by major version descending, then vendor; changed only
	/// while holding _gate.
	/// </summary>
	private readonly List<JavaInfo> _candidates = new();
	private readonly object _gate = new();

	/// <summary>
	/// All Java candidates found in the last <see cref="ScanAsync"/> call.
	/// </summary>
	public IReadOnlyList<JavaInfo> Candidates
	{
		get
		{
			// Returns a copy, so callers can enumerate it while another scan clears and refills
			// the list.
			lock (_gate) return _candidates.ToList();
		}
	}

	/// <summary>
	/// Scans environment variables, the registry and common install directories for Java installations.
	/// </summary>
	public async Task<IReadOnlyList<JavaInfo>> ScanAsync(string preferredPath, string? minecraftDirectory = null,
		CancellationToken ct = default)
	{
		// Case-insensitive, so the same executable reached through JAVA_HOME, PATH and the
		// registry with different casing is probed once.
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		AddJavaPath(set, preferredPath);

		// 1. Environment variables
		AddJavaPath(set, Environment.GetEnvironmentVariable("JAVA_HOME") ?? "");
		// Each PATH entry gets java.exe appended after surrounding quotes are stripped;
		// AddJavaPath keeps only entries where that file exists.
		foreach (var p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
			AddJavaPath(set, Path.Combine(p.Trim().Trim('"'), "java.exe"));

		// 2. Registry scan (expanded vendors)
		foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
		{
			// Each vendor key holds one subkey per installed version, and each subkey's JavaHome
			// value is a home folder; both registry views are read so 64-bit and 32-bit installs
			// are found.
			foreach (var root in new[] {
				        @"SOFTWARE\JavaSoft\JDK", @"SOFTWARE\JavaSoft\Java Runtime Environment",
				        @"SOFTWARE\Eclipse Adoptium\JDK", @"SOFTWARE\Eclipse Adoptium\JRE",
				        @"SOFTWARE\Microsoft\JDK", @"SOFTWARE\Azul Systems\Zulu",
				        @"SOFTWARE\BellSoft\LibericaJDK", @"SOFTWARE\Amazon Corretto"
			        })
			{
				// A missing key or denied access skips only this root; the other roots and views
				// are still read.
				try
				{
					using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(root);
					if (baseKey is null) continue;
					foreach (var sub in baseKey.GetSubKeyNames())
					{
						using var key = baseKey.OpenSubKey(sub);
						if (key?.GetValue("JavaHome") is string home && !string.IsNullOrWhiteSpace(home))
							AddJavaPath(set, home);
					}
				}
				catch
				{
					/* absent key */
				}
			}
		}

		// 3. Common install directories
		var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		var roots = new List<string>
		{
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Java"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Eclipse Adoptium"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zulu"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BellSoft"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Amazon Corretto"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Minecraft Launcher",
				"runtime"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Minecraft Launcher",
				"runtime"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Java"),
			Path.Combine(localApp, "Programs", "Eclipse Adoptium"),
			Path.Combine(appData, ".minecraft", "runtime"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jdks"),
			Path.Combine(ConfigService.RootDirectory, "java")
		};
		// A custom game directory adds its own runtime folder to the search.
		if (!string.IsNullOrWhiteSpace(minecraftDirectory))
			roots.Add(Path.Combine(minecraftDirectory, "runtime"));
		try
		{
			// Every package folder matching the prefix contributes its LocalCache\Local\runtime
			// folder; a missing or protected Packages folder throws and is ignored.
			foreach (var pack in
			         Directory.EnumerateDirectories(Path.Combine(localApp, "Packages"),
				         "Microsoft.4297127D64EC6*"))
				roots.Add(Path.Combine(pack, "LocalCache", "Local", "runtime"));
		}
		catch
		{
			/* Store packages may be protected */
		}

		// Only the immediate subfolders of each existing root are tried, and AddJavaPath accepts
		// one only if bin\java.exe or bin\javaw.exe sits directly inside it, so a home nested
		// deeper is not found here.
		foreach (var root in roots.Where(Directory.Exists))
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				foreach (var dir in Directory.EnumerateDirectories(root)) AddJavaPath(set, dir);
			}
			catch
			{
				/* inaccessible */
			}
		}

		var found = new List<JavaInfo>();
		// At most 80 paths are probed; each probe starts a process with up to five seconds' wait,
		// which bounds the scan time.
		foreach (var path in set.Take(80))
		{
			ct.ThrowIfCancellationRequested();
			// ProbeAsync turns javaw.exe into its sibling java.exe, so two set entries can resolve
			// to the same Path; the All check keeps the first.
			if (await ProbeAsync(path, ct).ConfigureAwait(false) is { } info &&
			    found.All(x => !x.Path.Equals(info.Path, StringComparison.OrdinalIgnoreCase)))
				found.Add(info);
		}

		// The list is replaced under the lock, so readers of Candidates see either the whole old
		// list or the whole new one.
		lock (_gate)
		{
			_candidates.Clear();
			_candidates.AddRange(found.OrderByDescending(x => x.Major).ThenBy(x => x.Vendor));
		}

		Log.Info($"Java 扫描完成，共发现 {found.Count} 个运行时。");
		// Returns a copy of the sorted list rather than found, which is in probe order.
		return Candidates;
	}

	/// <summary>
	/// Removes abandoned Java installer parts but never touches Java installed in
	/// the launcher-managed runtime directory.
	/// </summary>
	public void CleanupPartialDownloads()
	{
		try
		{
			// Deletes only *.part files at the top of the cache folder; cached zips and leftover
			// extract folders stay.
			var folder = Path.Combine(ConfigService.CacheDirectory, "java");
			if (!Directory.Exists(folder))
				return;
			foreach (var file in Directory.EnumerateFiles(folder, "*.part"))
			{
				try
				{
					File.Delete(file);
				}
				catch
				{
					/* locked */
				}
			}
		}
		catch (Exception ex)
		{
			// The outer catch covers enumeration failures, which are logged and not rethrown.
			Log.Warn("清理 Java 下载残片失败", ex);
		}
	}

	/// <summary>
	/// Downloads and extracts an Azul Zulu JRE under the app-managed
	/// runtime directory. This avoids requiring a developer Java installation.
	/// </summary>
	public async Task<JavaInfo> InstallJavaRuntimeAsync(int major, IProgress<JavaInstallProgress>? progress = null,
		CancellationToken ct = default)
	{
		// Each major gets its own folder, e.g. major 17 installs to
		// <root>\java\zulu-17\bin\java.exe; <root>\java is also a ScanAsync root.
		var managedRoot = Path.Combine(ConfigService.RootDirectory, "java");
		var installDir = Path.Combine(managedRoot, $"zulu-{major}");
		var installedExe = Path.Combine(installDir, "bin", "java.exe");
		// An existing install that runs and reports at least this major is returned with no
		// network access.
		if (File.Exists(installedExe) && await ProbeAsync(installedExe, ct).ConfigureAwait(false) is { } installed &&
		    installed.Major >= major)
			return installed;

		progress?.Report(new JavaInstallProgress { Stage = "获取 Java 版本信息", Fraction = .02 });
		var query = $"https://api.azul.com/metadata/v1/zulu/packages/?java_version={major}" +
		            "&os=windows&arch=x64&archive_type=zip&java_package_type=jre&latest=true&release_status=ga&availability_types=CA";
		var packages = await HttpService.GetJsonAsync<List<AzulPackage>>(query, ct).ConfigureAwait(false);
		// Prefers the first package without "-fx-" in its name and falls back to the first
		// package; an empty list gives null and the exception below.
		var package = packages.FirstOrDefault(x => !x.Name.Contains("-fx-", StringComparison.OrdinalIgnoreCase))
		              ?? packages.FirstOrDefault();
		if (package is null || string.IsNullOrWhiteSpace(package.DownloadUrl))
			throw new InvalidOperationException($"无法从 Azul 获取 Java {major} 的 Windows x64 JRE。");

		var cacheDir = Path.Combine(ConfigService.CacheDirectory, "java");
		Directory.CreateDirectory(cacheDir);
		// The archive is named after the package, so a later install of the same package can reuse
		// it.
		var zipPath = Path.Combine(cacheDir, package.Name);
		long total = 0;
		// A HEAD request supplies the size; any failure leaves total at 0, meaning unknown.
		try
		{
			using var head = await HttpService.Client
				.SendAsync(new HttpRequestMessage(HttpMethod.Head, package.DownloadUrl), ct).ConfigureAwait(false);
			total = head.Content.Headers.ContentLength ?? 0;
		}
		catch
		{
			/* Size calculation is optional; the download can still proceed. */
		}

		long done = 0;
		var clock = Stopwatch.StartNew();
		var lastReport = DateTime.MinValue;

		// Download callback: bytes are always added to done, but reports are throttled to one per
		// 120 ms. Download occupies the 0.08–0.80 band, e.g. 25 of 50 MB gives 0.08 + 0.72 × 0.5 =
		// 0.44; with unknown size the fraction stays at 0.40.
		void Report(long n)
		{
			Interlocked.Add(ref done, n);
			var now = DateTime.UtcNow;
			if ((now - lastReport).TotalMilliseconds < 120)
				return;
			lastReport = now;
			var fraction = total > 0 ? 0.08 + 0.72 * Math.Min(1d, done / (double)total) : 0.40;
			progress?.Report(new JavaInstallProgress
			{
				Stage = $"下载 Zulu JRE {major}",
				Detail = total > 0 ? $"{done / 1024d / 1024d:0.0} / {total / 1024d / 1024d:0.0} MB" : $"{done / 1024d / 1024d:0.0} MB",
				Fraction = fraction,
				BytesDone = done,
				BytesTotal = total,
				BytesPerSecond = clock.Elapsed.TotalSeconds > 0 ? done / clock.Elapsed.TotalSeconds : 0
			});
		}

		// Reuse a valid cached archive when possible. Otherwise download it
		// through the shared downloader.
		if (!File.Exists(zipPath) || total <= 0 || new FileInfo(zipPath).Length != total)
		{
			// The cached zip is reused only when its length equals the HEAD size; with unknown
			// size (total 0) it is always downloaded again.
			progress?.Report(new JavaInstallProgress
				{ Stage = $"下载 Zulu JRE {major}", Fraction = .08, BytesTotal = total });
			await HttpService.DownloadFileAsync(package.DownloadUrl, zipPath, Report, ct).ConfigureAwait(false);
		}

		progress?.Report(new JavaInstallProgress { Stage = "解压 Java 运行时", Fraction = .88 });
		// A fresh GUID-named folder keeps this extraction apart from others and from leftovers.
		var extractDir = Path.Combine(cacheDir, $"extract-{Guid.NewGuid():N}");
		try
		{
			await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir), ct).ConfigureAwait(false);
			// The first java.exe whose parent folder is bin marks the home; e.g.
			// extract-x\zulu17\bin\java.exe gives home extract-x\zulu17.
			var foundJava = Directory.EnumerateFiles(extractDir, "java.exe", SearchOption.AllDirectories)
				.FirstOrDefault(x => string.Equals(Path.GetFileName(Path.GetDirectoryName(x)), "bin",
					StringComparison.OrdinalIgnoreCase));
			if (foundJava is null)
				throw new InvalidOperationException("Java 安装包中未找到 bin\\java.exe。");

			var javaHome = Directory.GetParent(Path.GetDirectoryName(foundJava)!)!.FullName;
			Directory.CreateDirectory(managedRoot);
			// Any existing install folder, such as one that failed the probe above, is deleted
			// first, because Directory.Move needs a destination that does not exist.
			if (Directory.Exists(installDir))
				Directory.Delete(installDir, true);
			await Task.Run(() => Directory.Move(javaHome, installDir), ct).ConfigureAwait(false);
		}
		finally
		{
			// Runs on success and failure; after a successful move only the emptied wrapper
			// folders remain to delete.
			try
			{
				if (Directory.Exists(extractDir))
					Directory.Delete(extractDir, true);
			}
			catch
			{
				/* extracted temp directory can be cleaned later */
			}
		}

		// A last probe confirms the moved runtime actually starts; if it does not, the install
		// counts as failed.
		var result = await ProbeAsync(installedExe, ct).ConfigureAwait(false) ??
		             throw new InvalidOperationException("Java 已解压，但无法启动。");
		progress?.Report(new JavaInstallProgress
			{ Stage = "Java 安装完成", Detail = result.Display, Fraction = 1 });
		Log.Info($"已安装 Azul Zulu Java {result.Version}：{installedExe}");
		return result;
	}

	/// <summary>
	/// Selects the best installed Java runtime for the requested major version.
	/// </summary>
	public JavaInfo? ChooseBest(int requiredMajor, string preferredPath)
	{
		// Uses the last scan's snapshot; the preferred path wins only if the scan found it and its
		// major is at least the required one.
		var candidates = Candidates;
		if (!string.IsNullOrWhiteSpace(preferredPath))
		{
			var normalized = NormalizeJavaPath(preferredPath);
			if (candidates.FirstOrDefault(x => x.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase)) is
				    { } preferred && preferred.Major >= requiredMajor)
				return preferred;
		}

		// Each number in the version is padded so versions order by value: 17.0.10 ranks above 17.0.9.
		static string VersionKey(JavaInfo x) => Regex.Replace(x.Version, @"\d+", m => m.Value.PadLeft(10, '0'));
		// Fallback order: the newest version of the exact major, then the lowest higher major
		// (newest within it), then the highest lower major. E.g. needing 17 with 8, 21.0.1 and
		// 21.0.3 gives 21.0.3; with only 8 and 11 it gives 11.
		return candidates.Where(x => x.Major == requiredMajor).OrderByDescending(VersionKey).FirstOrDefault()
		       ?? candidates.Where(x => x.Major > requiredMajor).OrderBy(x => x.Major).ThenByDescending(VersionKey)
			       .FirstOrDefault()
		       ?? candidates.Where(x => x.Major < requiredMajor).OrderByDescending(x => x.Major).FirstOrDefault();
	}

	/// <summary>
	/// Checks whether the chosen runtime (or the best detected one) meets the required major version.
	/// </summary>
	public JavaCheckResult Check(string preferredPath, int requiredMajor)
	{
		var best = ChooseBest(requiredMajor, preferredPath);
		// Ok is false when no runtime was found or only an older major was available.
		return new JavaCheckResult(best is not null && best.Major >= requiredMajor, best);
	}

	/// <summary>
	/// Converts a user-supplied runtime path into its java.exe path.
	/// </summary>
	public static string NormalizeJavaPath(string path)
	{
		// Blank input gives an empty string, which File.Exists rejects in ProbeAsync.
		if (string.IsNullOrWhiteSpace(path))
			return "";
		path = path.Trim().Trim('"');
		try
		{
			// A folder is tried as bin\java.exe, then bin\javaw.exe, then any java.exe anywhere
			// below it; if none exists, the trimmed folder path is returned and later fails
			// File.Exists.
			if (Directory.Exists(path))
			{
				var runtimeJava = Path.Combine(path, "bin", "java.exe");
				if (File.Exists(runtimeJava))
					return runtimeJava;
				var runtimeJavaw = Path.Combine(path, "bin", "javaw.exe");
				if (File.Exists(runtimeJavaw))
					return runtimeJavaw;
				var recursive = Directory.EnumerateFiles(path, "java.exe", SearchOption.AllDirectories)
					.FirstOrDefault();
				if (recursive is not null)
					return recursive;
			}
			else if (File.Exists(path))
			{
				// javaw.exe is swapped for a sibling java.exe when one exists; any other existing
				// file is returned unchanged.
				if (path.EndsWith("javaw.exe", StringComparison.OrdinalIgnoreCase))
				{
					var java = Path.Combine(Path.GetDirectoryName(path)!, "java.exe");
					if (File.Exists(java))
						return java;
				}

				return path;
			}
		}
		catch
		{
			/* The ordinary File.Exists check below will reject it. */
		}

		return path;
	}

	/// <summary>
	/// Unlike NormalizeJavaPath it does not search subfolders: a folder counts only with
	/// bin\java(w).exe directly inside, and a file only if it exists and its name starts with
	/// "java".
	/// </summary>
	private static void AddJavaPath(ISet<string> set, string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return;
		try
		{
			raw = raw.Trim().Trim('"');
			if (Directory.Exists(raw))
			{
				var runtimeJava = Path.Combine(raw, "bin", "java.exe");
				var runtimeJavaw = Path.Combine(raw, "bin", "javaw.exe");
				if (File.Exists(runtimeJava))
					set.Add(runtimeJava);
				else if (File.Exists(runtimeJavaw))
					set.Add(runtimeJavaw);
			}
			else if (File.Exists(raw) && Path.GetFileName(raw).StartsWith("java", StringComparison.OrdinalIgnoreCase))
			{
				set.Add(raw);
			}
		}
		catch
		{
			/* invalid path */
		}
	}

	/// <summary>
	/// Detects the Java version and 64-bit status for a path.
	/// </summary>
	public static async Task<JavaInfo?> ProbeAsync(string path, CancellationToken ct = default)
	{
		path = NormalizeJavaPath(path);
		if (!File.Exists(path))
			return null;
		try
		{
			// -XshowSettings:properties prints java.version, java.vendor and os.arch lines besides
			// the version banner; both output streams are captured and searched.
			var psi = new ProcessStartInfo(path, "-XshowSettings:properties -version")
			{
				UseShellExecute = false,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};
			using var process = Process.Start(psi);
			if (process is null)
				return null;
			// Both streams are read before waiting, so a full pipe cannot keep the child from
			// exiting.
			var stdout = process.StandardOutput.ReadToEndAsync(ct);
			var stderr = process.StandardError.ReadToEndAsync(ct);
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// Timeout and caller cancellation both kill the process tree and return null instead
			// of throwing.
			timeout.CancelAfter(TimeSpan.FromSeconds(5));
			try
			{
				await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				try
				{
					process.Kill(entireProcessTree: true);
				}
				catch
				{
					/* already exited */
				}

				return null;
			}

			var all = await stdout.ConfigureAwait(false) + "\n" + await stderr.ConfigureAwait(false);

			// Prefer the structured properties output; fall back to the banner line.
			var version = "";
			// E.g. "java.version = 17.0.10" gives "17.0.10"; without it, a banner like openjdk
			// version "1.8.0_392" gives "1.8.0_392".
			if (Regex.Match(all, @"java\.version\s*=\s*([^\r\n]+)") is { Success: true } vm)
				version = vm.Groups[1].Value.Trim();
			if (string.IsNullOrEmpty(version) &&
			    Regex.Match(all, @"(?:java|openjdk) version ""([^""]+)""") is { Success: true } bm)
				version = bm.Groups[1].Value;

			if (string.IsNullOrEmpty(version))
				return null;

			var major = ParseMajor(version);
			var vendor = Regex.Match(all, @"java\.vendor\s*=\s*([^\r\n]+)");
			var arch = Regex.Match(all, @"os\.arch\s*=\s*([^\r\n]+)");
			// Is64Bit is false only when os.arch contains "86", e.g. x86; amd64 or a missing arch
			// line counts as 64-bit.
			return new JavaInfo
			{
				Path = path,
				Version = version,
				Major = major,
				Vendor = CleanVendor(vendor.Success ? vendor.Groups[1].Value.Trim() : ""),
				Is64Bit = !arch.Success || !arch.Groups[1].Value.Contains("86", StringComparison.Ordinal)
			};
		}
		catch
		{
			// Any failure to start, read or parse gives null, so the scan just skips that path.
			return null;
		}
	}

	/// <summary>
	/// Known vendors are shortened to one name, checked in this order, so a string with both
	/// "Microsoft" and "Eclipse" maps to Microsoft; others are cut to 28 characters.
	/// </summary>
	private static string CleanVendor(string vendor)
	{
		if (string.IsNullOrWhiteSpace(vendor)) return "";
		if (vendor.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) return "Microsoft";
		if (vendor.Contains("Adoptium", StringComparison.OrdinalIgnoreCase)
		    || vendor.Contains("Eclipse", StringComparison.OrdinalIgnoreCase)) return "Temurin";
		if (vendor.Contains("Azul", StringComparison.OrdinalIgnoreCase)) return "Zulu";
		if (vendor.Contains("BellSoft", StringComparison.OrdinalIgnoreCase)) return "Liberica";
		if (vendor.Contains("Amazon", StringComparison.OrdinalIgnoreCase)) return "Corretto";
		return vendor.Length > 28 ? vendor[..28] : vendor;
	}

	/// <summary>
	/// E.g. "21+35" gives 21; a "1." version with an unreadable next part falls back to 8, and any
	/// other unreadable version gives 0.
	/// </summary>
	private static int ParseMajor(string version)
	{
		// 1.8.0_xxx → 8; 9+ / 17.0.x → 17
		if (version.StartsWith("1."))
			return int.TryParse(version[2..].Split('.', '-', '_', '+').First(), out var m) ? m : 8;
		return int.TryParse(version.Split('.', '-', '_', '+').First(), out var v) ? v : 0;
	}
}

/// <summary>Result of <see cref="JavaService.Check"/>: Java is the best runtime found, if any.</summary>
public sealed record JavaCheckResult(bool Ok, JavaInfo? Java);

/// <summary>JDK/JRE download progress.</summary>
public sealed class JavaInstallProgress
{
	public string Stage { get; init; } = "";
	public string Detail { get; init; } = "";
	/// <summary>
	/// Install reports 0.02 for the query, 0.08–0.80 while downloading, 0.88 for extraction and 1
	/// when done.
	/// </summary>
	public double Fraction { get; init; }
	public long BytesDone { get; init; }
	/// <summary>
	/// 0 when the HEAD request gave no size.
	/// </summary>
	public long BytesTotal { get; init; }
	public double BytesPerSecond { get; init; }
}

/// <summary>
/// Azul API package record.
/// </summary>
internal sealed class AzulPackage
{
	/// <summary>
	/// Maps the lowercase JSON fields of the Azul metadata response.
	/// </summary>
	[JsonPropertyName("name")]
	public string Name { get; set; } = "";

	[JsonPropertyName("download_url")]
	public string DownloadUrl { get; set; } = "";
}
