/*
 * Stores the launcher's server address, game folder and remembered ID as JSON in the user's
 * roaming AppData. Load falls back to defaults when the file is missing or unreadable, and Save
 * writes indented JSON.
 */
using System.Text.Json;

namespace ValteDor;

/// <summary>런처 자신 설정. User AppData 의 ValteDor/settings.json 에 저장해요.</summary>
public sealed class LauncherSettings
{
    public string ServerBase { get; set; } = "https://launcher-server.example";
    public string GameFolder { get; set; } = "";
    public string RememberedId { get; set; } = ""; // 편의용 — 권한은 여전히 서버가 가짐

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValteDor", "settings.json");

    public static LauncherSettings Load(string? path = null)
    {
        path ??= DefaultPath();
        // A missing file, a file holding JSON null, or any read or parse exception all give fresh
        // defaults; a broken file stays on disk until the next Save overwrites it.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new LauncherSettings(); }
        catch { /* 깨진 파일이면 기본값으로 */ }
        return new LauncherSettings();
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath();
        // The ValteDor folder may not exist yet on first save, and WriteAllText would fail without
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
