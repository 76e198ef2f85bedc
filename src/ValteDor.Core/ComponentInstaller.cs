namespace ValteDor;

using System.IO;
using System.IO.Compression;
using System.Text.Json;

/// <summary>Component install result.</summary>
public sealed record ComponentResult(bool Ok, string Code, string? BackupDir, bool Recovered, bool Skipped = false);

/// <summary>
/// BepInEx 적용 상태 표시. DLL 파일만 있는 것과 서버에서 받은 ZIP을 끝까지 푼
/// 것을 구분하려고 만든다. 서버 목록이 바뀌면 아래 해시가 같아도 다시 설치된다.
/// </summary>
public sealed class BepInExState
{
    /// <summary>
    /// InstallBepInEx stores this in lower case, but readers compare it case-insensitively.
    /// </summary>
    public string ZipSha256 { get; set; } = "";
    public List<BepInExStateFile> Files { get; set; } = new();

    public static string StatePath(string gameFolder)
        => Path.Combine(gameFolder, UpdatePaths.UpdateBackupDir, UpdatePaths.BepInExStateName);

    public void Save(string gameFolder)
    {
        string path = StatePath(gameFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Returns null for a missing, unreadable or incomplete state, and NeedsBepInEx treats null as
    /// needing install. An empty file list or any blank path or hash counts as incomplete.
    /// </summary>
    public static BepInExState? Load(string gameFolder)
    {
        try
        {
            string path = StatePath(gameFolder);
            if (!File.Exists(path)) return null;
            // Property names are matched case-insensitively, so either casing loads.
            var loaded = JsonSerializer.Deserialize<BepInExState>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (loaded is null || string.IsNullOrWhiteSpace(loaded.ZipSha256) || loaded.Files is null ||
                loaded.Files.Count == 0) return null;
            foreach (var file in loaded.Files)
                if (string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Sha256)) return null;
            return loaded;
        }
        catch
        {
            return null;
        }
    }
}

public sealed record BepInExStateFile(string Path, string Sha256);

public static class ComponentInstaller
{
    /// <summary>
    /// Both limits apply to one archive: at most 5000 file entries, and at most 100 × 1024 × 1024 =
    /// 104,857,600 uncompressed bytes across all entries together.
    /// </summary>
    private const int MaxZipEntries = 5000;        // Zip bomb guard
    private const long MaxZipBytes = 100L * 1024 * 1024;

    /// <summary>Whether BepInEx is absent (for quick local detection before server check and downloads/processes when not needed).</summary>
    public static bool NeedsBepInEx(string gameFolder)
    {
        // A null join, meaning the path leaves the folder, also counts as needing install.
        var dll = UpdatePaths.SafeJoin(gameFolder, UpdatePaths.BepInExMarker);
        return dll is null || !File.Exists(dll);
    }

    /// <summary>Whether the expected server ZIP should be applied. Missing DLL plus old/partial ZIP state is distinguished.</summary>
    public static bool NeedsBepInEx(string gameFolder, string expectedZipSha256)
    {
        // The marker DLL is checked first. After that, the recorded ZIP hash must equal the
        // expected one, and every file from that ZIP must still hash as installed. A missing,
        // changed or unreadable file means reinstall.
        if (NeedsBepInEx(gameFolder)) return true;
        var state = BepInExState.Load(gameFolder);
        if (state is null || !state.ZipSha256.Equals(expectedZipSha256, StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var file in state.Files)
        {
            var path = UpdatePaths.SafeJoin(gameFolder, file.Path);
            if (path is null || !File.Exists(path)) return true;
            try
            {
                if (!UpdateDownloader.Sha256OfFile(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { return true; }
        }
        return false;
    }

    /// <summary>Whether redirect plugin file is missing or different from server SHA (for quick local detection).</summary>
    public static bool NeedsPlugin(string gameFolder, string expectedSha256)
    {
        var p = UpdatePaths.SafeJoin(gameFolder, UpdatePaths.PluginInstall);
        if (p is null || !File.Exists(p)) return true;
        try { return !UpdateDownloader.Sha256OfFile(p).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase); }
        catch { return true; }   // Unreadable (locked, etc.) means apply again
    }

    /// <summary>Applies the server ZIP onto the game folder. Verifies ZIP SHA256, protects backups, and recovers on failures.</summary>
    public static ComponentResult InstallBepInEx(string gameFolder, byte[] zipBytes, long expectedSize, string expectedSha256)
    {
        // Every check up to the backup happens before anything is written, so these failures
        // report Recovered as true.
        if (GameRunner.FindExe(gameFolder) is null) return new ComponentResult(false, "NO_GAME", null, true);
        if (zipBytes.Length != expectedSize) return new ComponentResult(false, "SIZE_MISMATCH", null, true);
        if (!UpdateDownloader.Sha256OfBytes(zipBytes).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            return new ComponentResult(false, "HASH_MISMATCH", null, true);

        List<ZipEntry> entries;
        // The whole archive is read and validated in memory first, so a bad path or oversized ZIP
        // is rejected before any game file is touched.
        try { entries = ReadZip(gameFolder, zipBytes); }   // All paths validated after reading memory only
        catch (UpdateException ue) { return new ComponentResult(false, ue.Code, null, true); }
        catch (Exception ex) { return new ComponentResult(false, "UPDATE_FAILED: 압축을 읽지 못했습니다 — " + ex.Message, null, true); }

        string? backupDir = null;
        var manifest = new BackupManifest { GameFolder = gameFolder, CreatedAt = DateTime.Now.ToString("o") };
        try
        {
            // A throw here or in the loop returns before any game file is replaced.
            backupDir = UpdateBackup.NewBackupDir(gameFolder, UpdatePaths.UpdateBackupDir);   // If this throws, files are not changed
            foreach (var e in entries)
            {
                // Whether the file existed, and its old hash, are captured before replacement so
                // recovery knows whether to restore or delete it.
                bool had = File.Exists(e.Target);
                string? oldSha = had ? UpdateDownloader.Sha256OfFile(e.Target) : null;
                if (had)
                {
                    // The ! relies on Rel having already passed the path checks in ReadZip.
                    var bp = UpdatePaths.SafeJoin(backupDir, e.Rel)!;
                    Directory.CreateDirectory(Path.GetDirectoryName(bp)!);
                    File.Copy(e.Target, bp, overwrite: true);
                }
                // Record new SHA as well so later checks can tell installed files apart from modified ones
                manifest.Files.Add(new BackupFileEntry(UpdateBackup.ToStored(e.Rel), had, oldSha, e.NewSha256));
            }
            // The manifest is saved before any replacement, so every replaced file has a record to
            // recover from.
            manifest.Save(backupDir);   // Backup manifest then files are replaced
        }
        catch (Exception ex)
        {
            return new ComponentResult(false, "UPDATE_FAILED: 백업 실패 — " + ex.Message, null, true);
        }

        // Replace files (temp → atomic) → strict SHA256 verification → whether BepInEx looks installed
        try
        {
            foreach (var e in entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(e.Target)!);
                UpdateBackup.WriteFileAtomic(e.Target, e.Content);
                if (!UpdateDownloader.Sha256OfFile(e.Target).Equals(e.NewSha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("설치 후 해시가 다릅니다: " + e.Rel);
            }
            // The ZIP must leave the marker DLL in place. Otherwise the install is rolled back as
            // a failure.
            if (NeedsBepInEx(gameFolder)) throw new IOException("BepInEx 표시 파일이 없습니다.");
        }
        catch (Exception ex)
        {
            // Rollback restores originals and deletes files the ZIP added. Recovered reports
            // whether every file ended up back as before.
            bool recovered = backupDir is null || RecoverFiles(gameFolder, backupDir, manifest);
            return new ComponentResult(false, "UPDATE_FAILED: " + ex.Message, backupDir, recovered);
        }

        // Records only fully applied and verified ZIP SHA. If this marker write fails,
        // BepInEx.dll may exist but next launch treats install as incomplete and applies it again.
        try
        {
            // A write failure here is ignored: the files are already installed and verified, and a
            // missing state only makes the next check reinstall.
            new BepInExState
            {
                ZipSha256 = expectedSha256.ToLowerInvariant(),
                Files = entries.Select(e => new BepInExStateFile(e.Rel, e.NewSha256)).ToList()
            }.Save(gameFolder);
        }
        catch { }
        return new ComponentResult(true, "UPDATE_APPLIED", backupDir, true);
    }

    /// <summary>
    /// Installs the redirect DLL alone. BepInEx itself is not touched so DLL failure
    /// only recovers the plugin file backup instead of leaving BepInEx
    /// in a mixed state. If the same SHA file already exists, skip re-applying and report success.
    /// </summary>
    public static ComponentResult InstallPlugin(string gameFolder, byte[] dllBytes, long expectedSize, string expectedSha256)
    {
        if (GameRunner.FindExe(gameFolder) is null) return new ComponentResult(false, "NO_GAME", null, true);
        var target = UpdatePaths.SafeJoin(gameFolder, UpdatePaths.PluginInstall);
        if (target is null) return new ComponentResult(false, "BLOCKED_PATH", null, true);
        if (dllBytes.Length != expectedSize) return new ComponentResult(false, "SIZE_MISMATCH", null, true);
        if (!UpdateDownloader.Sha256OfBytes(dllBytes).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            return new ComponentResult(false, "HASH_MISMATCH", null, true);

        // Already turned to new DLL from prior attempt. Recover success status without re-backup/replace.
        if (File.Exists(target) && UpdateDownloader.Sha256OfFile(target).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            return new ComponentResult(true, "UPDATE_OK", null, true, Skipped: true);

        // Back up, replace file (temp → atomic), then verify (single file)
        string? backupDir = null;
        var manifest = new BackupManifest { GameFolder = gameFolder, CreatedAt = DateTime.Now.ToString("o") };
        try
        {
            backupDir = UpdateBackup.NewBackupDir(gameFolder, UpdatePaths.UpdateBackupDir);
            // The target may be missing on first install. In that case recovery deletes the new
            // file instead of restoring it.
            bool had = File.Exists(target);
            string? oldSha = had ? UpdateDownloader.Sha256OfFile(target) : null;
            if (had)
            {
                var bp = UpdatePaths.SafeJoin(backupDir, UpdatePaths.PluginInstall)!;
                Directory.CreateDirectory(Path.GetDirectoryName(bp)!);
                File.Copy(target, bp, overwrite: true);
            }
            // The new hash is stored in lower case, matching how the state file stores ZIP hashes.
            manifest.Files.Add(new BackupFileEntry(UpdateBackup.ToStored(UpdatePaths.PluginInstall),
                                                    had, oldSha, expectedSha256.ToLowerInvariant()));
            manifest.Save(backupDir);

            // Written only after the manifest is saved, so a failed write or a hash mismatch can
            // be rolled back.
            UpdateBackup.WriteFileAtomic(target, dllBytes);
            if (!UpdateDownloader.Sha256OfFile(target).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("설치 후 해시가 다릅니다.");
            return new ComponentResult(true, "UPDATE_APPLIED", backupDir, true);
        }
        catch (Exception ex)
        {
            // Only the plugin file is in this manifest, so rollback never touches BepInEx files.
            bool recovered = backupDir is null || RecoverFiles(gameFolder, backupDir, manifest);
            return new ComponentResult(false, "UPDATE_FAILED: " + ex.Message, backupDir, recovered);
        }
    }

    // ---- helpers ----

    private sealed record ZipEntry(string Rel, string Target, byte[] Content, string NewSha256);

    /// <summary>Extracts entries in memory with strict path/traversal/quantity checks (no files written, content verified inside ZIP)</summary>
    private static List<ZipEntry> ReadZip(string gameFolder, byte[] zipBytes)
    {
        var list = new List<ZipEntry>();
        using var archive = new ZipArchive(new MemoryStream(zipBytes, writable: false), ZipArchiveMode.Read);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Names ending in '/' are directory entries with no content.
            if (entry.FullName.EndsWith('/')) continue;   // Folder entry
            // Checked before adding, so at most MaxZipEntries files are accepted. The 5001st file
            // entry throws.
            if (list.Count >= MaxZipEntries) throw new UpdateException("SIZE_MISMATCH", "압축 안에 파일이 너무 많습니다.");
            // Backslashes are normalised so the checks below see a single separator.
            string rel = entry.FullName.Replace('\\', '/');
            // Rooted, drive-qualified and '..' names are rejected outright. This also rejects
            // names that merely contain '..', such as "a..dll". SafeJoin then checks against the
            // real folder.
            if (rel.Length == 0 || rel.StartsWith('/') || rel.Contains(':') || rel.Contains(".."))
                throw new UpdateException("BLOCKED_PATH", "압축 안에 바깥 경로가 있습니다: " + entry.FullName);
            var target = UpdatePaths.SafeJoin(gameFolder, rel);
            if (target is null) throw new UpdateException("BLOCKED_PATH", "압축 안에 바깥 경로가 있습니다: " + entry.FullName);
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            // Read in 64 KiB chunks so the running total is checked while inflating, not after an
            // entry is fully expanded.
            var buf = new byte[64 * 1024]; int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n); total += n;
                if (total > MaxZipBytes) throw new UpdateException("SIZE_MISMATCH", "압축을 풀면 너무 큽니다.");
            }
            var content = ms.ToArray();
            list.Add(new ZipEntry(rel, target, content, UpdateDownloader.Sha256OfBytes(content)));
        }
        // An archive holding only folder entries, or nothing at all, is rejected.
        if (list.Count == 0) throw new UpdateException("BAD_RESPONSE", "압축 안에 파일이 없습니다.");
        return list;
    }

    /// <summary>Recovery: restore backup entries or remove new files. Preserve unrelated files.</summary>
    private static bool RecoverFiles(string gameFolder, string backupDir, BackupManifest manifest)
    {
        // Keeps going after a failed file so as many files as possible are restored. Any single
        // failure makes the result false.
        bool all = true;
        // Must restore every original before checking whether any current file remains.
        foreach (var f in manifest.Files)
        {
            try
            {
                var target = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (target is null) { all = false; continue; }
                if (f.HadOriginal)
                {
                    var bp = UpdatePaths.SafeJoin(backupDir, f.RelativePath);
                    // Without the backup copy the original cannot come back. The file is marked
                    // unrecovered and the loop continues.
                    if (bp is null || !File.Exists(bp)) { all = false; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(bp, target, overwrite: true);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);   // Remove files that did not exist before; other files preserved via manifest
                }
            }
            catch { all = false; }
        }
        // File paths are known from the manifest and verified again against the saved SHA
        foreach (var f in manifest.Files)
        {
            try
            {
                var target = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (target is null) { all = false; continue; }
                if (f.HadOriginal)
                {
                    if (!File.Exists(target)) { all = false; continue; }
                    // A null OldSha256 skips the hash check and only requires the file to exist.
                    if (f.OldSha256 is not null
                        && !UpdateDownloader.Sha256OfFile(target).Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase))
                        all = false;
                }
                else if (File.Exists(target))
                {
                    // A new file that could not be deleted counts as unrecovered.
                    all = false;
                }
            }
            catch { all = false; }
        }
        return all;
    }
}
