/*
 * Reads mod metadata from jar files and keeps the results in a shared static cache guarded by a
 * lock. ReadDirectory sorts a folder's top-level jars by file name and calls Read for each. Read
 * reuses a cached entry while the file's last-write ticks and size are unchanged; otherwise
 * ReadCore opens the archive. ReadCore looks for descriptor files in a fixed order
 * (fabric.mod.json, quilt.mod.json, the two mods.toml variants, mcmod.info) and hands the first
 * one found to its parser. Unrecognised or failing archives get the Unparsed fallback, and
 * FilterEnvironment drops dependencies on a fixed set of platform ids.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace MicLauncher.Services;

/// <summary>
/// Range is empty when the descriptor gives no constraint; Required is false for Fabric recommends,
/// Quilt entries carrying unless, and Forge entries with mandatory=false.
/// </summary>
public sealed record ModDependency(string ModId, string Range, bool Required);

/// <summary>
/// When Parsed is false, ModId and DisplayName are both the file name without extension, Version is
/// empty, Loader is "未知" and Dependencies is empty.
/// </summary>
public sealed record ModMetadata(
    string FilePath,
    string FileName,
    string ModId,
    string DisplayName,
    string Version,
    string Loader,
    bool Parsed,
    IReadOnlyList<ModDependency> Dependencies);

/// <summary>读取 mod 元数据；解析含依赖。无法识别时返回兜底项（未解析）。带按路径+修改时间缓存。</summary>
public static class ModMetadataReader
{
    /// <summary>平台 / 环境提供的"虚拟模组"ID。这些非用户模组，
    /// 依赖判定时它们提供的依赖都视作已满足。</summary>
    private static readonly HashSet<string> EnvironmentIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "minecraft", "java", "forge", "neoforge", "fabricloader", "fabric-loader",
        "quilt_loader", "quiltloader", "javafml", "lowcodefml", "mcp", "fabric_loader"
    };

    /// <summary>把依赖列表中的所有环境模组去掉。</summary>
    public static IReadOnlyList<ModDependency> FilterEnvironment(IEnumerable<ModDependency> dependencies)
        => dependencies.Where(x => !EnvironmentIds.Contains(x.ModId)).ToList();

    /// <summary>
    /// 按文件路径+mtime+size 缓存：每次扫描时未变更的 jar 直接复用结果，避免重开 zip 解析 JSON/TOML。
    /// </summary>
    private static readonly Dictionary<string, (ModMetadata Meta, long Ticks, long Size)> Cache
        = new Dictionary<string, (ModMetadata, long, long)>(System.StringComparer.OrdinalIgnoreCase);

    public static ModMetadata Read(string filePath)
    {
        FileInfo fi;
        long ticks, size;
        try { fi = new FileInfo(filePath); }
        catch { return Unparsed(filePath); }
        // A missing file returns the fallback without touching the cache, so it is re-checked on
        // every call.
        if (!fi.Exists) return Unparsed(filePath);
        ticks = fi.LastWriteTimeUtc.Ticks;
        size = fi.Length;
        lock (Cache)
        {
            // A hit requires the path (case-insensitive) plus matching ticks and size; a jar
            // replaced with the same length but a new write time is re-read.
            if (Cache.TryGetValue(filePath, out var cached) && cached.Ticks == ticks && cached.Size == size)
                return cached.Meta;
        }
        // Parsing runs outside the lock so a slow archive does not block other callers; two
        // concurrent calls for one path may both parse, and the later store wins.
        var meta = ReadCore(filePath);
        lock (Cache) Cache[filePath] = (meta, ticks, size);
        return meta;
    }

    /// <summary>
    /// A missing directory gives an empty array. Only top-level *.jar files are read, and ordering
    /// by file name keeps the list stable between scans.
    /// </summary>
    public static IReadOnlyList<ModMetadata> ReadDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return System.Array.Empty<ModMetadata>();
        var result = new List<ModMetadata>();
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(directory, "*.jar"); }
        catch { return result; }
        foreach (var f in files.OrderBy(Path.GetFileName, System.StringComparer.OrdinalIgnoreCase))
        {
            // A file whose Read throws is left out of the result entirely rather than added as a
            // fallback entry.
            try { result.Add(Read(f)); } catch { /* 单个解析失败不影响整体 */ }
        }
        return result;
    }

    private static ModMetadata ReadCore(string filePath)
    {
        try
        {
            // JSON errors thrown by the Fabric and Quilt parsers, as well as unreadable archives,
            // end in the catch below and yield the fallback.
            using var archive = ZipFile.OpenRead(filePath);
            var entries = new Dictionary<string, ZipArchiveEntry>(System.StringComparer.OrdinalIgnoreCase);
            // Normalising backslashes lets entries stored with Windows separators match the
            // forward-slash keys below; the dictionary ignores case, and a later duplicate name
            // overwrites an earlier one.
            foreach (var e in archive.Entries) entries[e.FullName.Replace('\\', '/')] = e;

            if (entries.TryGetValue("fabric.mod.json", out var fabricEntry))
                return ParseFabric(filePath, ReadText(fabricEntry));

            if (entries.TryGetValue("quilt.mod.json", out var quiltEntry))
                return ParseQuilt(filePath, ReadText(quiltEntry));

            // The NeoForge file is tried first, so a jar holding both TOML files is reported as
            // NeoForge.
            foreach (var tomlPath in new[] { "META-INF/neoforge.mods.toml", "META-INF/mods.toml" })
            {
                if (entries.TryGetValue(tomlPath, out var toml))
                    return ParseForgeToml(filePath, ReadText(toml), tomlPath.Contains("neoforge", System.StringComparison.OrdinalIgnoreCase) ? "NeoForge" : "Forge");
            }

            if (entries.TryGetValue("mcmod.info", out var mcmod))
                return ParseMcmodInfo(filePath, ReadText(mcmod));
        }
        catch { /* 损坏的 jar 走兜底 */ }
        return Unparsed(filePath);
    }

    private static string ReadText(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // StreamReader decodes as UTF-8 by default and honours a byte-order mark if present.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string StripExtension(string path) => Path.GetFileNameWithoutExtension(path);

    private static ModMetadata Unparsed(string filePath) => new(
        filePath, Path.GetFileName(filePath),
        StripExtension(filePath), StripExtension(filePath),
        Version: "", Loader: "未知", Parsed: false, Dependencies: System.Array.Empty<ModDependency>());

    // ---------- Fabric ----------

    private static ModMetadata ParseFabric(string filePath, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string id = GetString(root, "id") ?? StripExtension(filePath);
        string name = GetString(root, "name") ?? id;
        string version = GetString(root, "version") ?? "";

        var deps = new List<ModDependency>();
        // A depends value that is not an object contributes nothing. Each entry expands through
        // ParseVersionValue: a string gives one dependency, an array gives one per string element
        // (so an empty array gives none), and any other kind gives one with an empty range.
        if (root.TryGetProperty("depends", out var depends) && depends.ValueKind == JsonValueKind.Object)
        {
            foreach (var d in depends.EnumerateObject())
                deps.AddRange(ParseVersionValue(d.Name, d.Value));
        }
        // recommends 也算作非必要依赖（Required=false）
        if (root.TryGetProperty("recommends", out var recommends) && recommends.ValueKind == JsonValueKind.Object)
        {
            // Recommends entries go through the same expansion and are then copied with Required
            // cleared; for example "recommends": {"modmenu": "*"} adds ("modmenu", "*", false).
            foreach (var d in recommends.EnumerateObject())
                deps.AddRange(ParseVersionValue(d.Name, d.Value).Select(x => x with { Required = false }));
        }
        return new ModMetadata(filePath, Path.GetFileName(filePath), id, name, version, "Fabric", true, deps);
    }

    /// <summary>把 "modId": "range" / ["r1","r2"] / {..} / null 统一解析为依赖列表。</summary>
    private static IEnumerable<ModDependency> ParseVersionValue(string modId, JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.String => new[] { new ModDependency(modId, value.GetString() ?? "", true) },
            JsonValueKind.Array  => value.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => new ModDependency(modId, v.GetString() ?? "", true)),
            _                    => new[] { new ModDependency(modId, "", true) }   // 无精确范围，仅有依赖项
        };

    // ---------- Quilt ----------

    private static ModMetadata ParseQuilt(string filePath, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Without a quilt_loader object there is no id to read, so the fallback is returned.
        if (!root.TryGetProperty("quilt_loader", out var loader) || loader.ValueKind != JsonValueKind.Object)
            return Unparsed(filePath);
        string id = GetString(loader, "id") ?? StripExtension(filePath);
        string version = GetString(loader, "version") ?? "";
        string name = id;
        if (loader.TryGetProperty("metadata", out var meta) && meta.ValueKind == JsonValueKind.Object)
            name = GetString(meta, "name") ?? id;

        var deps = new List<ModDependency>();
        if (loader.TryGetProperty("depends", out var depends) && depends.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in depends.EnumerateArray())
            {
                // Only object entries are read; plain string entries in the array are skipped.
                if (d.ValueKind != JsonValueKind.Object) continue;
                var depId = GetString(d, "id");
                if (string.IsNullOrWhiteSpace(depId)) continue;
                // The mere presence of unless marks the dependency optional, whatever its value.
                bool unless = d.TryGetProperty("unless", out _);
                // A string range is kept as is; any other kind keeps its raw JSON text, so
                // ["&gt;=1.0"] becomes the literal text [">=1.0"].
                string range = d.TryGetProperty("versions", out var vers)
                    ? (vers.ValueKind == JsonValueKind.String ? vers.GetString() : vers.ToString()) ?? ""
                    : "";
                deps.Add(new ModDependency(depId, range, !unless));
            }
        }
        return new ModMetadata(filePath, Path.GetFileName(filePath), id, name, version, "Quilt", true, deps);
    }

    // ---------- Forge / NeoForge (mods.toml) ----------

    private static ModMetadata ParseForgeToml(string filePath, string toml, string loaderHint)
    {
        string? modId = null, displayName = null, version = null;
        var deps = new List<ModDependency>();
        string currentSection = "";

        // A line scanner rather than a full TOML parser; Trim also removes the '\r' left by CRLF
        // endings.
        foreach (var raw in toml.Split('\n'))
        {
            var l = raw.Trim();
            if (l.Length == 0 || l.StartsWith('#')) continue;
            // Only [[...]] array-table headers change the section; a single-bracket header has no
            // '=' and is skipped below, leaving the previous section active.
            if (l.StartsWith("[[", System.StringComparison.Ordinal))
            {
                int end = l.IndexOf("]]", System.StringComparison.Ordinal);
                currentSection = end > 2 ? l.Substring(2, end - 2).Trim() : "";
                continue;
            }
            int eq = l.IndexOf('=');
            if (eq <= 0) continue;
            string key = l.Substring(0, eq).Trim();
            string val = Unquote(l.Substring(eq + 1).Trim());

            // Keys are matched case-sensitively here, and ??= keeps the first value seen, so with
            // several [[mods]] blocks the first block's modId, displayName and version win.
            if (currentSection.Equals("mods", System.StringComparison.OrdinalIgnoreCase))
            {
                modId ??= key == "modId" ? val : null;
                displayName ??= key == "displayName" ? val : null;
                version ??= key == "version" ? val : null;
            }
            else if (currentSection.StartsWith("dependencies", System.StringComparison.OrdinalIgnoreCase))
            {
                // Each modId starts a new dependency; mandatory and versionRange then patch the
                // most recently added one, so they only take effect when they follow a modId line.
                if (key.Equals("modId", System.StringComparison.OrdinalIgnoreCase))
                    deps.Add(new ModDependency(val, "", true));
                else if (key.Equals("type", System.StringComparison.OrdinalIgnoreCase) && deps.Count > 0)
                {
                    // NeoForge writes type = "required" / "optional" / ... instead of mandatory.
                    deps[deps.Count - 1] = deps[deps.Count - 1] with { Required = val.Equals("required", System.StringComparison.OrdinalIgnoreCase) };
                }
                else if (key.Equals("mandatory", System.StringComparison.OrdinalIgnoreCase) && deps.Count > 0)
                {
                    // Any value except a case-insensitive false counts as required.
                    bool req = !val.Equals("false", System.StringComparison.OrdinalIgnoreCase);
                    deps[deps.Count - 1] = deps[deps.Count - 1] with { Required = req };
                }
                else if (key.Equals("versionRange", System.StringComparison.OrdinalIgnoreCase) && deps.Count > 0)
                    deps[deps.Count - 1] = deps[deps.Count - 1] with { Range = val };
            }
        }

        // A file without a modId under [[mods]] is treated as unrecognised.
        if (string.IsNullOrWhiteSpace(modId)) return Unparsed(filePath);
        return new ModMetadata(filePath, Path.GetFileName(filePath), modId,
            displayName ?? modId, version ?? "", loaderHint, true, deps);
    }

    // ---------- 旧 Forge mcmod.info ----------

    private static ModMetadata ParseMcmodInfo(string filePath, string json)
    {
        // This parser has its own catch, so malformed JSON yields the fallback here instead of in
        // ReadCore.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Two shapes are accepted: a top-level array, or an object whose modList holds the
            // array.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("modList", out var list))
                root = list;
            if (root.ValueKind != JsonValueKind.Array) return Unparsed(filePath);
            // Only the first mod is described; an empty array yields a default element of
            // Undefined kind, which the next check turns into the fallback.
            var first = root.EnumerateArray().FirstOrDefault();
            if (first.ValueKind != JsonValueKind.Object) return Unparsed(filePath);

            string id = GetString(first, "modid") ?? StripExtension(filePath);
            string name = GetString(first, "name") ?? id;
            string version = GetString(first, "version") ?? "";
            var deps = new List<ModDependency>();
            if (first.TryGetProperty("requiredMods", out var req) && req.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in req.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.String) continue;
                    string s = r.GetString() ?? "";
                    // An entry is split at its first '@', so "Forge@[10.13,)" becomes ("Forge",
                    // "[10.13,)"); with no '@', or '@' at position 0, the whole string becomes the
                    // id with an empty range.
                    int at = s.IndexOf('@');
                    deps.Add(at > 0 ? new ModDependency(s.Substring(0, at), s.Substring(at + 1), true)
                                    : new ModDependency(s, "", true));
                }
            }
            return new ModMetadata(filePath, Path.GetFileName(filePath), id, name, version, "Forge (legacy)", true, deps);
        }
        catch { return Unparsed(filePath); }
    }

    // ---------- 辅助 ----------

    private static string? GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>去掉 TOML 行内注释与首尾引号。</summary>
    private static string Unquote(string value)
    {
        // A quoted value ends at its closing quote, so a '#' inside the quotes stays; otherwise
        // everything from the first '#' onward is cut, e.g. "1.2.3" # note becomes 1.2.3.
        if (value.Length > 0 && (value[0] == '"' || value[0] == '\''))
        {
            int close = value.IndexOf(value[0], 1);
            if (close > 0) return value.Substring(1, close - 1).Trim();
        }
        int hash = value.IndexOf('#');
        if (hash >= 0) value = value.Substring(0, hash).Trim();
        // Only a matching pair of double or single quotes is removed; a value with mismatched
        // quotes is kept as is.
        if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
            value = value.Substring(1, value.Length - 2);
        return value.Trim();
    }
}
