using System.Text.Json;

namespace ValteDor;

/// <summary>백업 set 안의 파일 한 개. 원본이 있었는지, 원본·적용 후 해시를 기록한다.</summary>
public sealed record BackupFileEntry(string RelativePath, bool HadOriginal, string? OldSha256, string NewSha256);

/// <summary>백업 set 한 개의 기록(restore-manifest.json). 되돌리기·복구는 이것만 믿고 움직인다.</summary>
public sealed class BackupManifest
{
    public string GameFolder { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public List<BackupFileEntry> Files { get; set; } = new();

    /// <summary>
    /// The write goes through WriteFileAtomic, so an interrupted save leaves the old manifest or
    /// the new one, never a truncated file that Load would reject.
    /// </summary>
    public void Save(string backupDir) =>
        UpdateBackup.WriteFileAtomic(Path.Combine(backupDir, UpdatePaths.RestoreManifestName), JsonSerializer.SerializeToUtf8Bytes(this));

    /// <summary>없거나 읽을 수 없거나 기록 모양이 아니면 null(되돌리기는 BAD_BACKUP).</summary>
    public static BackupManifest? Load(string backupDir)
    {
        try
        {
            string path = Path.Combine(backupDir, UpdatePaths.RestoreManifestName);
            if (!File.Exists(path)) return null;
            var loaded = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path));
            // A manifest with no Files list (for example {}) counts as unreadable. An empty list
            // passes.
            if (loaded?.Files is null) return null;
            // One entry that is null or has a blank path or NewSha256 rejects the whole manifest.
            // OldSha256 isn't checked here.
            foreach (var f in loaded.Files)
                if (f is null || string.IsNullOrWhiteSpace(f.RelativePath) || string.IsNullOrWhiteSpace(f.NewSha256)) return null;
            return loaded;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>게임 폴더 아래 백업 set 폴더({gameFolder}/{kind}/{시각})를 만들고 찾는다.</summary>
public static class UpdateBackup
{
    /// <summary>새 백업 set 폴더. 이름은 만든 순서대로 정렬된다(UTC 시각, 같은 시각이면 -1, -2 …).</summary>
    public static string NewBackupDir(string gameFolder, string kind)
    {
        string root = Path.Combine(gameFolder, kind);
        // Every field is zero-padded to a fixed width, so ordinal string order matches creation
        // time down to the millisecond.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        string dir = Path.Combine(root, stamp);
        // Two sets made in the same millisecond get stamp-1, stamp-2 …. These sort after the bare
        // stamp because they share its prefix and are longer.
        for (int i = 1; Directory.Exists(dir); i++)
            dir = Path.Combine(root, stamp + "-" + i);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>그 종류의 백업 set 폴더들, 오래된 것부터. 없으면 빈 목록.</summary>
    public static List<string> AllBackupDirs(string gameFolder, string kind)
    {
        string root = Path.Combine(gameFolder, kind);
        if (!Directory.Exists(root)) return new List<string>();
        var dirs = Directory.GetDirectories(root).ToList();
        // Ordinal order is what makes LatestBackupDir the newest set. Any folder under root takes
        // part in the sort, not only ones made by NewBackupDir.
        dirs.Sort(StringComparer.Ordinal);
        return dirs;
    }

    /// <summary>가장 최근 백업 set, 없으면 null.</summary>
    public static string? LatestBackupDir(string gameFolder, string kind) =>
        AllBackupDirs(gameFolder, kind).LastOrDefault();

    /// <summary>매니페스트에 적는 상대경로('/' 구분).</summary>
    public static string ToStored(string rel) => rel.Replace('\\', '/');

    /// <summary>대상 폴더에 임시 파일을 쓴 뒤 대상 자리에 옮긴다. 실패해도 임시 파일은 남지 않는다.</summary>
    public static void WriteFileAtomic(string path, byte[] bytes)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // The temp file goes in the target's folder so the move is a rename on the same volume.
        // The random name keeps concurrent writes from clashing.
        string tmp = Path.Combine(dir, ".tmp-" + Path.GetRandomFileName());
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
        finally
        {
            // After a successful move tmp is gone, so this only removes leftovers from a failure.
            // Delete errors are swallowed so they don't replace the original exception.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { }
        }
    }
}
