using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace V2T;

/// <summary>
/// Where whisper.cpp's recognition files are looked for.
///
/// Resolution order (first existing directory that holds any ggml-*.bin):
///   1. "V2T" next to V2T.dll.
///   2. &lt;mods folder&gt;/V2T.
///   3. Any folder named "V2T" under the mods folder, a few levels deep.
/// </summary>
internal static class DataDir
{
    /// <summary>How deep the search may go under the mods folder.</summary>
    private const int MaxSearchDepth = 4;

    /// <summary>
    /// The folder to expect models in.  Never null: with no folder holding
    /// models it falls back to the first candidate, or &lt;mods&gt;/V2T.
    /// </summary>
    public static string Resolve(string? dllPath, string? modsDir)
    {
        // Order matters: the first candidate with models wins, and the first candidate is also the
        // fallback.
        var candidates = new List<string>();
        try
        {
            var dll = string.IsNullOrEmpty(dllPath) ? null : Path.GetDirectoryName(dllPath);
            // GetDirectoryName can throw on a malformed path; the dll candidate is then just
            // skipped.
            if (!string.IsNullOrEmpty(dll)) candidates.Add(Path.Combine(dll, "V2T"));
        }
        catch { }

        if (!string.IsNullOrEmpty(modsDir))
        {
            var classic = Path.Combine(modsDir, "V2T");
            // When the dll sits directly in the mods folder both candidates are the same
            // directory, so it is probed only once.
            if (!candidates.Any(c => SamePath(c, classic))) candidates.Add(classic);
        }

        foreach (var dir in candidates)
            if (HasModels(dir)) return dir;

        // Mod managers may put the archive in a folder of their own, so look
        // for a "V2T" folder anywhere under the mods folder.
        if (!string.IsNullOrEmpty(modsDir) && Directory.Exists(modsDir))
        {
            // The deep search runs only when neither direct candidate holds models.
            var found = Search(modsDir, 0);
            if (found != null) return found;
        }

        // The fallback may hold no models. With no mods folder it becomes "./V2T".
        return candidates.Count > 0 ? candidates[0] : Path.Combine(modsDir ?? ".", "V2T");
    }

    /// <summary>True when the directory exists and carries at least one ggml-*.bin.</summary>
    public static bool HasModels(string dir)
    {
        try { return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "ggml-*.bin").Any(); }
        catch { return false; }
    }

    /// <summary>
    /// First directory named "V2T" (case-insensitive) that actually carries
    /// models, depth-first, bounded by <see cref="MaxSearchDepth"/>.
    /// </summary>
    private static string? Search(string dir, int depth)
    {
        // Depth 0 lists the mods folder's children, so "V2T" folders from one to five levels down
        // are found.
        if (depth > MaxSearchDepth) return null;
        List<string> subs;
        // An unreadable directory ends only that branch, not the whole search.
        try { subs = Directory.EnumerateDirectories(dir).ToList(); }
        catch { return null; }

        foreach (var sub in subs)
        {
            // A "V2T" folder without models is still searched beneath.
            if (string.Equals(Path.GetFileName(sub), "V2T", StringComparison.OrdinalIgnoreCase) && HasModels(sub))
                return sub;

            var found = Search(sub, depth + 1);
            if (found != null) return found;
        }

        return null;
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Trailing separators are trimmed so "x/V2T/" equals "x/V2T". The comparison ignores
            // case.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
