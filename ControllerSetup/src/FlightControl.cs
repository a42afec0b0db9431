/*
 * Checks a published JSON manifest for a newer build, downloads and verifies the package, and
 * defines the HOTAS virtual-joystick map format with its axis-shaping math. Updater keeps its
 * on/off switch and skipped version in the current user's registry. Check calls Manifest, which
 * calls Fetch, and returns an UpdateInfo only when the listed version is newer and its URL, hash
 * and size pass the rules. DownloadAndExtract takes that UpdateInfo, stages the zip under local
 * app data, checks size then SHA-256, extracts it and returns the Setup.exe path.
 * HotasMapFile.Load accepts a map only if Check passes, which relies on HotasAxisSettings.Valid;
 * HotasAxisMath turns raw readings into shaped values with those settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Net;

// Trusted self-updater. The site publishes a small manifest; the download
// must match both its size and SHA-256 before it is extracted.
internal static class Updater
{
    /// <summary>
    /// Registry path under HKEY_CURRENT_USER shared by CheckEnabled and SkippedVersion.
    /// </summary>
    private const string RegistryKey = @"Software\ValtaTor\Flight Control";

    /// <summary>
    /// Each prefix runs past the host into a path ending in a slash, so a host that merely begins
    /// with the same name cannot match.
    /// </summary>
    private static readonly string[] TrustedDownloadPrefixes =
    {
        "https://valtator.dev/games/FotGFlightControl/download/",
        "https://github.com/garlerex/FotGFlightControl/releases/download/"
    };

    /// <summary>
    /// Defaults to on. It returns false only when the key exists and CheckForUpdates is an int
    /// equal to 0. A missing key, a non-int value or a registry error all count as enabled.
    /// </summary>
    public static bool CheckEnabled
    {
        get
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey))
                    return key == null || !(key.GetValue("CheckForUpdates") is int) ||
                        (int)key.GetValue("CheckForUpdates") != 0;
            }
            catch { return true; }
        }
        // Stores a DWORD of 1 or 0 and creates the key if needed. Registry errors are swallowed,
        // so a failed write leaves the old setting in place.
        set
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey))
                    key.SetValue("CheckForUpdates", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns null when the key or value is missing or reading fails. Setting null writes an empty
    /// string, so a later read returns "" rather than null.
    /// </summary>
    public static string SkippedVersion
    {
        get { try { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey))
                return key == null ? null : key.GetValue("SkippedVersion") as string; } catch { return null; } }
        set { try { using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey))
                key.SetValue("SkippedVersion", value ?? ""); } catch { } }
    }

    // Location of the published manifest. A FLIGHTCONTROL_UPDATE_URL env var
    // may redirect this to a local file or localhost for testing.
    private static string ManifestUrl()
    {
        // The override is honoured only when IsLocalTestUrl accepts it. Any other value silently
        // falls back to the published manifest.
        string test = Environment.GetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL");
        return !string.IsNullOrEmpty(test) && IsLocalTestUrl(test)
            ? test
            : "https://valtator.dev/games/FotGFlightControl/hotas/update.json";
    }

    private static bool IsLocalTestUrl(string url)
    {
        Uri u;
        // Accepts only absolute URIs that are file paths, or plain http to localhost or 127.0.0.1.
        // Any https URL, or another host, is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
        return u.IsFile || (u.Scheme == Uri.UriSchemeHttp &&
            (u.Host == "localhost" || u.Host == "127.0.0.1"));
    }

    private static bool TestMode()
    {
        // Repeats ManifestUrl's test, so test mode is on exactly when the manifest override is in
        // effect.
        string test = Environment.GetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL");
        return !string.IsNullOrEmpty(test) && IsLocalTestUrl(test);
    }

    // --- network ---

    private static string Fetch(string url, int timeoutMs)
    {
        // Adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Uri uri = new Uri(url);
        // File URIs are read whole, without the size cap below.
        if (uri.IsFile) return File.ReadAllText(uri.LocalPath);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.Timeout = timeoutMs;
        request.ReadWriteTimeout = timeoutMs;
        request.UserAgent = "FlightControl/" + BuildInfo.Version;
        request.AllowAutoRedirect = true;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            // A declared length over the limit fails early. An unknown length (-1) passes and is
            // caught by the read loop instead.
            if (response.ContentLength > 65536) throw new InvalidDataException("Update manifest is too large.");
            // One char more than the 65536 limit, so a body that fills the buffer is known to be
            // oversized rather than silently cut short.
            char[] buffer = new char[65537];
            int offset = 0;
            int n;
            // Read may return fewer chars than asked, so this loops until the buffer is full or
            // the stream ends.
            while (offset < buffer.Length && (n = reader.Read(buffer, offset, buffer.Length - offset)) > 0)
                offset += n;
            if (offset > 65536) throw new InvalidDataException("Update manifest is too large.");
            return new string(buffer, 0, offset);
        }
    }

    private static Dictionary<string, object> Manifest(int timeoutMs)
    {
        JavaScriptSerializer js = new JavaScriptSerializer();
        Dictionary<string, object> data =
            js.Deserialize<Dictionary<string, object>>(Fetch(ManifestUrl(), timeoutMs));
        object schema;
        // Only schema 1 is accepted. A missing key, a null result or any other number throws, so
        // callers never see a half-understood manifest.
        if (data == null || !data.TryGetValue("schema", out schema) || Convert.ToInt32(schema) != 1)
            throw new InvalidDataException("Unknown update manifest format.");
        return data;
    }

    // Strict dotted-decimal comparison — never text. "1.1.10" > "1.1.9".
    public static bool IsNewer(string candidate, string current)
    {
        Version a, b;
        // Both strings must parse as System.Version; otherwise the answer is false. Example: "x"
        // vs "1.1.0" gives false, so garbage is never treated as an update.
        return Version.TryParse(candidate, out a) && Version.TryParse(current, out b) && a > b;
    }

    // Live check: fetches and validates the manifest, returns null when this
    // copy is current.
    public static UpdateInfo Check(int timeoutMs)
    {
        // Manifest errors and timeouts propagate to the caller as exceptions, not as a null
        // result.
        Dictionary<string, object> data = Manifest(timeoutMs);
        // Set before the version test, so the verified list is refreshed even when no update is
        // found.
        LastVerifiedGameVersions = VerifiedGameVersions(data);
        Dictionary<string, object> latest = data.ContainsKey("latest")
            ? data["latest"] as Dictionary<string, object> : null;
        if (latest == null) throw new InvalidDataException("Update manifest has no latest release.");

        // A missing version, url, sha256 or size key throws KeyNotFoundException. The hash is
        // lowercased here because DownloadAndExtract compares it with a lowercase hex digest.
        UpdateInfo info = new UpdateInfo
        {
            Version = Convert.ToString(latest["version"]),
            Url = Convert.ToString(latest["url"]),
            Sha256 = Convert.ToString(latest["sha256"]).ToLowerInvariant(),
            Size = Convert.ToInt64(latest["size"]),
            Notes = latest.ContainsKey("notes")
                ? Convert.ToString(latest["notes"]) : "https://valtator.dev/games/FotGFlightControl/hotas/",
            Date = latest.ContainsKey("date") ? Convert.ToString(latest["date"]) : ""
        };
        // An equal or older version, or one that does not parse, means no update, and the URL and
        // hash rules below are skipped.
        if (!IsNewer(info.Version, BuildInfo.Version)) return null;

        // A response that is not a trusted package is an error, not "up to date".
        if (!TrustedDownload(info.Url)) throw new InvalidDataException(
            "The update download is not on the Flight Control site or its GitHub releases.");
        // A SHA-256 digest is 32 bytes, which is 64 hex characters.
        if (info.Sha256.Length != 64 || info.Sha256.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The update has no valid SHA-256.");
        // The upper bound is 200 MiB (209,715,200 bytes). Zero or a negative size is refused.
        if (info.Size <= 0 || info.Size > 200L * 1024 * 1024)
            throw new InvalidDataException("The update size is not valid.");
        return info;
    }

    // HTTPS only, under one of the trusted download prefixes once "." and ".." segments are
    // resolved, and a .zip.
    // Local URLs are accepted only in test mode.
    private static bool TrustedDownload(string url)
    {
        // In test mode a local file or localhost http URL is accepted without the https, prefix or
        // .zip tests.
        if (TestMode() && IsLocalTestUrl(url)) return true;
        Uri u;
        // AbsoluteUri is the normalized form, so a path like ".../download/../x.zip" is compared
        // after the ".." is applied. The .zip test is on the path only, so a query string cannot
        // supply the extension.
        return Uri.TryCreate(url, UriKind.Absolute, out u) &&
            u.Scheme == Uri.UriSchemeHttps &&
            TrustedDownloadPrefixes.Any(p => u.AbsoluteUri.StartsWith(p, StringComparison.Ordinal)) &&
            u.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] VerifiedGameVersions(Dictionary<string, object> data)
    {
        Version ignored;
        Dictionary<string, object> map = data.ContainsKey("verifiedGameVersions")
            ? data["verifiedGameVersions"] as Dictionary<string, object> : null;
        object raw;
        // Looks up the list keyed by this build's exact version string. A missing map, a missing
        // entry or a non-list value yields an empty array.
        if (map == null || !map.TryGetValue(BuildInfo.Version, out raw) || !(raw is System.Collections.IEnumerable))
            return new string[0];
        // Entries that do not parse as a Version are dropped rather than failing the whole
        // manifest.
        return ((System.Collections.IEnumerable)raw).Cast<object>()
            .Select(Convert.ToString)
            .Where(v => Version.TryParse(v, out ignored)).ToArray();
    }

    /// <summary>
    /// Empty until Check has run. After that it holds the game versions listed for this build by
    /// the most recent manifest.
    /// </summary>
    public static string[] LastVerifiedGameVersions = new string[0];

    // Download, check size and SHA-256 against the manifest, extract and
    // return the inner Setup.exe.
    public static string DownloadAndExtract(UpdateInfo info, Action<string> progress)
    {
        // The staging folder is named after the update version and wiped before use. This keeps
        // leftovers from an earlier attempt out of the extraction and stops File.Copy from failing
        // on an existing file.
        string stage = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValtaTor", "Flight Control", "Updates", info.Version);
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);

        string zip = Path.Combine(stage, "FotG-Flight-Control-" + info.Version + ".zip");
        progress("Downloading Flight Control " + info.Version + "…");
        Uri uri = new Uri(info.Url);
        if (uri.IsFile)
        {
            // Reached only for file URLs, which Check lets through only in test mode.
            File.Copy(uri.LocalPath, zip);
        }
        else
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "FlightControl/" + BuildInfo.Version;
                client.DownloadFile(uri, zip);
            }
        }

        progress("Checking the download…");
        FileInfo fi = new FileInfo(zip);
        // The cheap size check runs first, so a truncated or padded download is rejected before it
        // is hashed.
        if (fi.Length != info.Size)
        {
            File.Delete(zip);
            throw new InvalidDataException("The download has the wrong size, so it was discarded. Try again later or download it from https://valtator.dev/games/FotGFlightControl/hotas/");
        }
        string hash;
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(zip))
            hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        if (hash != info.Sha256)
        {
            File.Delete(zip);
            throw new InvalidDataException("The download does not match its published SHA-256, so it was discarded. Try again later or download it from https://valtator.dev/games/FotGFlightControl/hotas/");
        }

        progress("Extracting…");
        string extractDir = Path.Combine(stage, "release");
        // The trailing separator stops a sibling folder such as "release2" from passing the prefix
        // test below.
        string root = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string relative = entry.FullName.Replace('\\', '/');
                // GetFullPath resolves ".." segments, so an entry like "../x" lands outside root
                // and is caught by the next test.
                string target = Path.GetFullPath(Path.Combine(extractDir, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The update archive contains an unsafe path.");
                // Zip directory entries end in a slash and carry no data, so only the folder is
                // created.
                if (relative.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrites files of the same name, since one archive may list a path twice.
                entry.ExtractToFile(target, true);
            }
        }
        // When several Setup.exe files exist, the shortest full path wins, which favours the one
        // closest to the top of the archive.
        string installer = Directory.GetFiles(extractDir, "Setup.exe", SearchOption.AllDirectories)
            .OrderBy(p => p.Length).FirstOrDefault();
        if (installer == null) throw new InvalidDataException("The update has no Setup.exe.");
        return installer;
    }

    public static void ShowInExplorer(string file)
    {
        // The /select switch opens the containing folder with the file highlighted. The path is
        // quoted so spaces in it survive.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
    }

    // Self-test of the version comparison and the download trust rules.
    public static bool SelfTest()
    {
        // Each check returns false at the first mismatch, so a true result means every case below
        // passed in turn.
        if (!IsNewer("1.1.1", "1.1.0") || IsNewer("1.1.0", "1.1.0") || IsNewer("1.0.9", "1.1.0") ||
            IsNewer("x", "1.1.0")) return false;
        if (!TrustedDownload("https://valtator.dev/games/FotGFlightControl/download/FotG-Flight-Control-1.1.2.zip")) return false;
        if (!TrustedDownload("https://github.com/garlerex/FotGFlightControl/releases/download/v1.1.2/FotG-Flight-Control-1.1.2.zip")) return false;
        // The cases that follow must all be refused: plain http, a foreign host, a look-alike
        // host, a non-zip file and a release path under another account.
        if (TrustedDownload("http://valtator.dev/games/FotGFlightControl/download/x.zip")) return false;
        if (TrustedDownload("https://evil.example/games/FotGFlightControl/download/x.zip")) return false;
        if (TrustedDownload("https://valtator.dev.evil.example/games/FotGFlightControl/download/x.zip")) return false;
        if (TrustedDownload("https://valtator.dev/games/FotGFlightControl/download/x.exe")) return false;
        if (TrustedDownload("https://github.com/someone/FotGFlightControl/releases/download/v1/x.zip")) return false;
        return true;
    }
}

// --- HOTAS virtual joystick map file ------------------------------------

internal sealed class HotasMapFile
{
    public int Version { get; set; }
    public List<HotasMapDevice> Devices { get; set; }
    public Dictionary<string, HotasMapBinding> Controls { get; set; }
    public Dictionary<string, HotasFlightAxis> Flight { get; set; }
    public static readonly string[] FlightNames = { "Pitch", "Yaw", "Roll", "Absolute throttle", "Relative throttle" };

    public static string FileName { get { return "fotg-hotas-virtual.map"; } }

    /// <summary>
    /// Returns null on a missing file, unreadable JSON or a map that fails Check. Callers cannot
    /// tell these cases apart.
    /// </summary>
    public static HotasMapFile Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var map = new JavaScriptSerializer().Deserialize<HotasMapFile>(File.ReadAllText(path));
            return Check(map) ? map : null;
        }
        catch (Exception) { return null; }
    }

    public static bool Check(HotasMapFile map)
    {
        // Flight is optional, but Devices and Controls must be present and the version must be 1.
        if (map == null || map.Version != 1 || map.Devices == null || map.Controls == null) return false;
        if (map.Flight != null)
            foreach (var kv in map.Flight)
            {
                HotasFlightAxis axis = kv.Value;
                // Flight keys must be one of FlightNames. Axis indices run from 0 to 255, and
                // every flight axis must carry a valid Shape.
                if (Array.IndexOf(FlightNames, kv.Key) < 0 || axis == null ||
                    axis.DeviceIndex < 0 || axis.DeviceIndex >= map.Devices.Count || axis.Index < 0 || axis.Index > 255 ||
                    axis.Shape == null || !axis.Shape.Valid()) return false;
            }
        // Control shapes are optional: a null Shape is allowed, but one that is present must be
        // valid.
        foreach (KeyValuePair<string, HotasMapBinding> pair in map.Controls)
            if (pair.Value != null && pair.Value.Shape != null && !pair.Value.Shape.Valid()) return false;
        foreach (KeyValuePair<string, HotasMapBinding> pair in map.Controls)
        {
            HotasMapBinding b = pair.Value;
            // The && tests bind tighter than ||, so Kind must be exactly one of "Button", "Hat" or
            // "Axis", case-sensitive. Every DeviceIndex must point into Devices.
            if (!HotasPad.IsVirtualControl(pair.Key) || b == null || b.DeviceIndex < 0 ||
                b.DeviceIndex >= map.Devices.Count || b.Index < 0 ||
                b.Kind != "Button" && b.Kind != "Hat" && b.Kind != "Axis") return false;
        }
        // Each device must be non-null and have a Guid. Serial may be empty.
        return map.Devices.All(d => d != null && !string.IsNullOrEmpty(d.Guid));
    }
}

// Per-axis shaping: deadzone, saturation, curve, calibration and inversion.
internal sealed class HotasAxisSettings
{
    public double Deadzone = 0.05;
    public double Saturation = 1.0;
    public double Curve;        // -1 .. +1
    public int CalMin;
    public int CalCenter;
    public int CalMax;
    public int Noise;
    public bool Invert;

    public bool Valid()
    {
        // Summing the three doubles lets one IsNaN test catch a NaN in any of them. Calibration is
        // either all zero (none) or spans at least 1024 counts with the centre inside it, for
        // example min -16000, centre 0, max 16000.
        return !double.IsNaN(Deadzone + Saturation + Curve) && Deadzone >= 0 && Deadzone <= 0.9 &&
            Saturation >= 0.1 && Saturation <= 1 && Curve >= -1 && Curve <= 1 &&
            CalMin >= -32768 && CalMax <= 32767 && CalMin <= CalMax &&
            CalCenter >= -32768 && CalCenter <= 32767 &&
            (CalMin == 0 && CalCenter == 0 && CalMax == 0 ||
             CalMax - CalMin >= 1024 && CalCenter >= CalMin && CalCenter <= CalMax);
    }

    /// <summary>
    /// All-zero calibration gives false here, so Range falls back to the full signed 16-bit range.
    /// </summary>
    public bool Calibrated { get { return CalMax > CalMin; } }

    /// <summary>
    /// Field-by-field copy used by Throttle so that flipping Invert leaves the caller's settings
    /// untouched.
    /// </summary>
    public HotasAxisSettings Copy()
    {
        return new HotasAxisSettings
        {
            Deadzone = Deadzone, Saturation = Saturation, Curve = Curve,
            CalMin = CalMin, CalCenter = CalCenter, CalMax = CalMax,
            Noise = Noise, Invert = Invert
        };
    }
}

internal sealed class HotasFlightAxis
{
    public int DeviceIndex { get; set; }
    public int Index { get; set; }
    public HotasAxisSettings Shape { get; set; }
}

internal static class HotasAxisMath
{
    private static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }

    private static void Range(HotasAxisSettings s, out int min, out int center, out int max)
    {
        // Also requires the centre to lie within the range, since an unvalidated settings object
        // could break that rule.
        if (s.Calibrated && s.CalCenter >= s.CalMin && s.CalCenter <= s.CalMax)
        {
            min = s.CalMin; center = s.CalCenter; max = s.CalMax;
        }
        else
        {
            min = -32768; center = 0; max = 32767;
        }
    }

    // Bipolar (stick): raw mapped onto -1..1 with the calibrated neutral
    // point as zero, then deadzone, saturation and curve.
    public static double Bipolar(int raw, HotasAxisSettings s)
    {
        int min, center, max;
        Range(s, out min, out center, out max);
        double v;
        // Each half is scaled by its own span, so an off-centre neutral point still reaches -1 and
        // +1 at the ends.
        if (raw >= center)
            v = max == center ? 0 : (double)(raw - center) / (max - center);
        else
            v = min == center ? 0 : (double)(raw - center) / (center - min);
        v = Clamp(v, -1, 1);
        if (s.Invert) v = -v;
        // Worked case, uncalibrated with deadzone 0.05 and saturation 1: raw 16384 gives v ≈ 0.5,
        // then (0.5 - 0.05) / 0.95 ≈ 0.474. Curve 0 leaves that unchanged because the exponent is
        // 2^0 = 1.
        double a = Math.Abs(v), dz = Clamp(s.Deadzone, 0, 0.9);
        if (a <= dz) return 0;
        a = (a - dz) / (1.0 - dz);
        // A lower saturation reaches full output sooner. With saturation 0.5, a = 0.6 becomes 1.
        a = Math.Min(1.0, a / Clamp(s.Saturation, 0.1, 1));
        // The exponent is 2^Curve. Curve +1 squares the value (0.474 becomes ≈ 0.224) and -1 takes
        // the square root (≈ 0.688), giving a softer or sharper centre.
        a = Math.Pow(a, Math.Pow(2, Clamp(s.Curve, -1, 1)));
        return Math.Sign(v) * a;
    }

    // Unipolar (throttle): raw mapped onto 0..1 over the calibrated range,
    // then a deadzone at both ends and the curve.
    public static double Unipolar(int raw, HotasAxisSettings s)
    {
        int min, center, max;
        Range(s, out min, out center, out max);
        // Uncalibrated raw 0 maps to 32768 / 65535 ≈ 0.5. With deadzone 0.05 that rescales to (0.5
        // - 0.05) / 0.9 = 0.5.
        double v = max == min ? 0 : Clamp((double)(raw - min) / (max - min), 0, 1);
        if (s.Invert) v = 1 - v;
        // The cap of 0.45 keeps 1 - 2 * dz above zero, so the division below never divides by
        // zero.
        double dz = Clamp(s.Deadzone, 0, 0.45);
        if (v <= dz) return 0;
        if (v >= 1 - dz) return 1;
        v = (v - dz) / (1 - 2 * dz);
        return Math.Pow(v, Math.Pow(2, Clamp(s.Curve, -1, 1)));
    }

    // Throttle is the unipolar value with the inverted travel.
    public static double Throttle(int raw, HotasAxisSettings s)
    {
        // With the travel flipped, raw -32768 gives v = 0, which becomes 1 and returns full
        // throttle.
        HotasAxisSettings inv = s.Copy();
        inv.Invert = !s.Invert;
        return Unipolar(raw, inv);
    }
}

internal sealed class HotasMapDevice
{
    public string Guid { get; set; }
    public string Serial { get; set; }
}

internal sealed class HotasMapBinding
{
    public int DeviceIndex { get; set; }
    public string Kind { get; set; }   // Button | Hat | Axis
    public int Index { get; set; }
    public int Direction { get; set; }
    public bool Invert { get; set; }
    public HotasAxisSettings Shape { get; set; }
}

internal sealed class HotasPadMemory
{
    /// <summary>
    /// The four collections are keyed by name. Being readonly fixes only the references; their
    /// contents are still meant to change.
    /// </summary>
    public readonly Dictionary<string, bool> WasDown = new Dictionary<string, bool>();
    public readonly Dictionary<string, int> PendingSteps = new Dictionary<string, int>();
    public readonly HashSet<string> StepGap = new HashSet<string>();
    public readonly HashSet<string> Guard = new HashSet<string>();
}
