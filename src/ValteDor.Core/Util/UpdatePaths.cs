/*
 * Builds download URLs and resolves relative paths against a game folder. IsTitleInstallPath
 * checks a manifest install path against a fixed whitelist. SafeJoin returns a full path only if
 * the path stays inside the game folder, and returns null otherwise.
 */
using System;
using System.IO;

namespace ValteDor;

/// <summary>경로 3종 분리.</summary>
public static class UpdatePaths
{
    public const string PluginInstall = "BepInEx/plugins/DurangoServerRedirect.dll";
    public const string BepInExMarker = "BepInEx/core/BepInEx.dll";

    public const string AppearanceBackupDir = ".ixmeto-appearance-backups";
    public const string PluginBackupDir = ".ixmeto-plugin-backups";
    public const string UpdateBackupDir = ".ixmeto-update-backups";
    public const string RestoreManifestName = "restore-manifest.json";
    public const string BepInExStateName = "bepinex-state.json";

    /// <summary>
    /// The entries use forward slashes. IsTitleInstallPath turns backslashes into slashes before
    /// comparing, so "BepInEx\plugins\IxmetoAppearance\logo.png" in any letter case matches.
    /// </summary>
    public static readonly string[] AllowedPackInstalls = {
        "BepInEx/plugins/IxmetoAppearance/IxmetoTitleAppearance.dll",
        "BepInEx/plugins/IxmetoAppearance/logo.png",
        "Durango_Data/StreamingAssets/Movie/PC/title.mp4",
    };

    /// <summary>HTTP 매니페스트 URL = {serverBase}/dl/manifest.json.</summary>
    public static string ManifestUrl(string serverBase) => serverBase.TrimEnd('/') + "/dl/manifest.json";

    /// <summary>HTTP 파일 URL — Install(title/mods) 기준 상대경로.</summary>
    public static string DlUrl(string serverBase, string rel) => serverBase.TrimEnd('/') + "/dl/" + rel;

    /// <summary>CDN URL — File(core/common) 기준 상대경로.</summary>
    public static string CdnUrl(string cdnBase, string rel) => cdnBase.TrimEnd('/') + "/" + rel;

    /// <summary>타이틀 설치 화이트리스트인지(슬래시 정규화 후 OrdinalIgnoreCase).</summary>
    public static bool IsTitleInstallPath(string rel)
    {
        string r = rel.Replace('\\', '/');
        foreach (var a in AllowedPackInstalls)
            if (r.Equals(a, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>gameFolder 아래 경로로 해결 — 탈출 시 null.</summary>
    public static string? SafeJoin(string gameFolder, string rel)
    {
        // A null rel, invalid path characters or other failures inside Replace, Combine or
        // GetFullPath are caught and also give null.
        try
        {
            string norm = rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath collapses ".." segments, so "C:\Game" joined with "..\x.dll" becomes
            // "C:\x.dll" and fails the prefix check. A rooted rel replaces gameFolder in Combine.
            string full = Path.GetFullPath(Path.Combine(gameFolder, norm));
            // The added separator stops a sibling such as "C:\GameOld\a" from passing as starting
            // with "C:\Game".
            string baseFull = Path.GetFullPath(gameFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }
}
