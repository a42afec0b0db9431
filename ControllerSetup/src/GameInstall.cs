/*
 * Finds a launchable FreeSpace Open engine under the library's bin folder for a given root.
 * FindEngine tries candidate package folders in a fixed order and returns the first one that
 * FromFolder accepts. If MyMod is installed, only its SDL3 folder is tried. Otherwise it tries the
 * SDL3 package, then the FSO version named in the game release's mod.json, then every FSO-* folder
 * from newest to oldest. Inside a folder, FromFolder picks the best executable by CPU feature
 * using Rank. SelfTest builds a throwaway portable library and checks that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Folder is the package folder that was searched, and Exe may sit in any subfolder of it. Label
/// reads like "FSO 26.0.1 (SDL2, SSE2)".
/// </summary>
internal sealed class EngineInfo
{
    public string Folder;
    public string Exe;
    public bool Sdl3;
    public string Label;
}

internal static class GameInstall
{
    private const string Sdl3Package = "FSO_2601SDL3-1.0.0";
    /// <summary>
    /// Windows processor-feature identifiers passed to IsProcessorFeaturePresent.
    /// </summary>
    private const uint PF_AVX = 39, PF_AVX2 = 40;

    [DllImport("kernel32.dll")]
    private static extern bool IsProcessorFeaturePresent(uint feature);

    private static bool Has(uint feature)
    {
        // If the query throws, the feature counts as absent, so Rank rejects AVX and AVX2 builds.
        try { return IsProcessorFeaturePresent(feature); }
        catch { return false; }
    }

    private static string Bin(string root)
    {
        return Path.Combine(GameLayout.Library(root), "bin");
    }

    internal static string MyModCore(string root)
    {
        return Path.Combine(GameLayout.Library(root), "FotG_2", "MyMod-1.0.0", "core");
    }

    internal static bool HasMyMod(string root)
    {
        // Looks for mod.json in MyMod-1.0.0, the parent of the core folder.
        return File.Exists(Path.Combine(MyModCore(root), "..", "mod.json"));
    }

    // The FSO build a game release depends on, taken from its mod.json.
    private static string DependencyVersion(string manifest)
    {
        try
        {
            string text = File.ReadAllText(manifest);
            // Matches the first brace-delimited object with no nested braces whose id is "FSO". In
            // the self-test manifest that is {"id":"FSO","version":"26.0.1","packages":[]}.
            Match fso = Regex.Match(text, "\\{[^{}]*\"id\"\\s*:\\s*\"FSO\"[^{}]*\\}");
            if (!fso.Success) return null;
            // Only a plain dotted number is accepted, so "26.0.1" is returned but a range such as
            // ">=26.0.1" gives null. A read failure also gives null.
            Match v = Regex.Match(fso.Value, "\"version\"\\s*:\\s*\"(?<v>[0-9.]+)\"");
            return v.Success ? v.Groups["v"].Value : null;
        }
        catch { return null; }
    }

    // An optimized build the CPU cannot run crashes at once, so score by feature: AVX2 > AVX > baseline.
    private static int Rank(string exe)
    {
        string name = Path.GetFileName(exe).ToUpperInvariant();
        // AVX2 is tested first because a name containing AVX2 also contains AVX. Rank -1 marks a
        // build this CPU cannot run.
        if (name.Contains("AVX2"))
        {
            if (!Has(PF_AVX2)) return -1;
            return 3;
        }
        if (name.Contains("AVX"))
        {
            if (!Has(PF_AVX)) return -1;
            return 2;
        }
        return 1;
    }

    private static EngineInfo FromFolder(string folder, string title)
    {
        if (!Directory.Exists(folder)) return null;
        // FASTDBG builds are debug builds and never the one to launch.
        string exe = Directory.GetFiles(folder, "fs2_open_*.exe", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f).IndexOf("FASTDBG", StringComparison.OrdinalIgnoreCase) < 0)
            .Where(f => Rank(f) >= 0 && (File.Exists(Path.Combine(Path.GetDirectoryName(f), "SDL3.dll"))
                                      || File.Exists(Path.Combine(Path.GetDirectoryName(f), "SDL2.dll"))))
            .OrderByDescending(Rank).ThenBy(f => f.Length).FirstOrDefault();
        if (exe == null) return null;
        // SDL3 wins when both DLLs sit beside the exe.
        bool sdl3 = File.Exists(Path.Combine(Path.GetDirectoryName(exe), "SDL3.dll"));
        // Repeats Rank's name test, so a name without AVX is labelled SSE2.
        string tag = Path.GetFileNameWithoutExtension(exe).ToUpperInvariant().Contains("AVX2") ? "AVX2"
                   : Path.GetFileNameWithoutExtension(exe).ToUpperInvariant().Contains("AVX") ? "AVX" : "SSE2";
        return new EngineInfo { Folder = folder, Exe = exe, Sdl3 = sdl3,
            Label = title + " (" + (sdl3 ? "SDL3" : "SDL2") + ", " + tag + ")" };
    }

    public static EngineInfo FindEngine(string root, string gameVersion)
    {
        try
        {
            if (HasMyMod(root))
            {
                // Returns this folder's result even when it is null, so no other engine is tried.
                return FromFolder(Path.Combine(Bin(root), "FSO_2601SDL3-26.0.1-1"), "FSO 26.0.1-1");
            }
            EngineInfo sdl3 = FromFolder(Path.Combine(Bin(root), Sdl3Package), "FSO 26.0.1-SDL3");
            if (sdl3 != null) return sdl3;

            string manifest = Path.Combine(GameLayout.Library(root), "FotG_R", "FotG_R-" + gameVersion, "mod.json");
            // Without a game version, or if the manifest is missing or unreadable, the
            // exact-version step is skipped.
            string want = gameVersion == null ? null : DependencyVersion(manifest);
            if (want != null)
            {
                EngineInfo exact = FromFolder(Path.Combine(Bin(root), "FSO-" + want), "FSO " + want);
                if (exact != null) return exact;
            }
            if (!Directory.Exists(Bin(root))) return null;
            // Substring(4) drops the "FSO-" prefix for both sorting and the label.
            foreach (string folder in Directory.GetDirectories(Bin(root), "FSO-*")
                .OrderByDescending(d => VersionOf(d)))
            {
                EngineInfo e = FromFolder(folder, "FSO " + Path.GetFileName(folder).Substring(4));
                if (e != null) return e;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // IO and access errors end the search with null, but other exceptions propagate.
        return null;
    }

    private static Version VersionOf(string folder)
    {
        Version v;
        // A name that is not a plain version, such as "FSO-26.0.1-1", sorts as 0.0, which puts it
        // last.
        return Version.TryParse(Path.GetFileName(folder).Substring(4), out v) ? v : new Version(0, 0);
    }

    public static bool SelfTest()
    {
        // The root holds kn_portable, so GameLayout treats it as portable. The GUID keeps parallel
        // runs apart.
        string root = Path.Combine(Path.GetTempPath(), "FotGEngineSelfTest-" + Guid.NewGuid().ToString("N"));
        try
        {
            string bin = Path.Combine(root, "kn_portable", "Library", "bin");
            string game = Path.Combine(root, "kn_portable", "Library", "FotG_R", "FotG_R-1.1.2");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "mod.json"),
                "{\"packages\":[{\"name\":\"FG_Core\",\"dependencies\":[{\"id\":\"FSO\",\"version\":\"26.0.1\",\"packages\":[]}]}]}");
            // Nothing downloaded yet: there is no engine, and that is a valid answer.
            if (FindEngine(root, "1.1.2") != null) return false;
            // Second stage: the exact version from mod.json, with a FASTDBG decoy next to the real
            // build.
            string sse2 = Path.Combine(bin, "FSO-26.0.1", "windows", "x64");
            Directory.CreateDirectory(sse2);
            File.WriteAllText(Path.Combine(sse2, "fs2_open_26_0_1_x64_SSE2.exe"), "");
            File.WriteAllText(Path.Combine(sse2, "fs2_open_26_0_1_x64_SSE2-FASTDBG.exe"), "");
            File.WriteAllText(Path.Combine(sse2, "SDL2.dll"), "");
            // The debug build must never be the one found.
            EngineInfo found = FindEngine(root, "1.1.2");
            if (found == null || found.Sdl3 || !found.Exe.EndsWith("fs2_open_26_0_1_x64_SSE2.exe")
                || found.Label != "FSO 26.0.1 (SDL2, SSE2)") return false;
            // Third stage: the SDL3 package is checked before the exact version, so it must now
            // win.
            string sdl3 = Path.Combine(bin, Sdl3Package, "windows-x64");
            Directory.CreateDirectory(sdl3);
            File.WriteAllText(Path.Combine(sdl3, "fs2_open_26_0_1_sdl3_x64_SSE2.exe"), "");
            File.WriteAllText(Path.Combine(sdl3, "SDL3.dll"), "");
            EngineInfo preferred = FindEngine(root, "1.1.2");
            return preferred != null && preferred.Sdl3 && preferred.Exe.EndsWith("fs2_open_26_0_1_sdl3_x64_SSE2.exe");
        }
        catch { return false; }
        finally { try { Directory.Delete(root, true); } catch { } }
    }
}
