/*
 * Restores game files from appearance backup sets: for each recorded path it copies the original
 * back, or deletes a file that did not exist before. RevertLatest and Revert follow the same
 * order. They refuse while the game runs, load manifests, and check every current file and backup
 * copy before any write. Then they snapshot the current files into a temp folder, restore, and
 * re-check. If any path ends up wrong, they copy the snapshot back. RevertLatest merges all sets
 * but keeps only title install paths, while Revert works on one given set and all of its entries.
 */
namespace ValteDor;

/// <summary>백업에서 교체 대상을 되돌린 결과.</summary>
public sealed record PackRevertResult(bool Ok, string Code, string? BackupDir, bool Recovered);

/// <summary>
/// 팩 적용 백업(.ixmeto-appearance-backups)으로 게임 파일을 되돌린다. 교체된 파일은 원본으로 복원하고,
/// 원래 없던 파일은 지운다. 쓰기 전에 현재 파일과 백업본을 모두 검증하고, 도중에 실패하면 임시 보관본으로 원위치한다.
/// </summary>
public static class PackReverter
{
    /// <summary>
    /// True when LatestBackupDir finds at least one set under the appearance backup folder; no
    /// manifest is read or checked here.
    /// </summary>
    public static bool HasBackups(string gameFolder) =>
        UpdateBackup.LatestBackupDir(gameFolder, UpdatePaths.AppearanceBackupDir) != null;

    /// <summary>모든 백업 set을 모아 타이틀 설치 경로마다 가장 먼저 나온 set의 원본으로 되돌린다.
    /// 성공하면 백업 set을 모두 지운다.</summary>
    public static PackRevertResult RevertLatest(string gameFolder, Func<bool>? isGameRunning = null)
    {
        // The order of this list matters: for each path, the first set in it supplies the restore
        // source, and the last one is only reported as BackupDir.
        var dirs = UpdateBackup.AllBackupDirs(gameFolder, UpdatePaths.AppearanceBackupDir);
        if (dirs.Count == 0) return new PackRevertResult(false, "REVERT_NONE", null, true);
        var target = dirs[^1];
        // The running check comes after the empty check, so REVERT_NONE is returned even while the
        // game runs.
        if ((isGameRunning ?? (() => GameProcess.IsRunning(gameFolder)))()) return new PackRevertResult(false, "GAME_RUNNING", target, true);

        // 경로별 계획: 가장 먼저 나온 set의 항목을 기준으로 삼고, 모든 set의 적용 후 해시를 모은다.
        var plans = new Dictionary<string, RevertPlan>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var dir in dirs)
        {
            var m = BackupManifest.Load(dir);
            // One unreadable manifest aborts the whole revert before anything is written, and the
            // failing set is reported instead of target.
            if (m == null) return new PackRevertResult(false, "BAD_BACKUP", dir, true);
            foreach (var f in m.Files)
            {
                // Entries outside title install paths are ignored here, so they are neither
                // checked nor restored.
                if (!UpdatePaths.IsTitleInstallPath(f.RelativePath)) continue;
                // Normalising slashes and case merges spellings of one path, e.g. "Titles\A.png"
                // and "titles/a.png" share one plan.
                var key = f.RelativePath.Replace('\\', '/').ToLowerInvariant();
                // Only the first set to mention a path creates its plan, which fixes EarliestDir
                // and the Earliest entry for it. Order keeps the first-seen order for every later
                // loop.
                if (!plans.TryGetValue(key, out var plan))
                {
                    plan = new RevertPlan(dir, f, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    plans[key] = plan;
                    order.Add(key);
                }
                // Collects the post-install hash from every set, so a file left by any of the
                // stacked installs counts as expected in the tamper check.
                plan.KnownNew.Add(f.NewSha256);
            }
        }
        // All sets exist but none names a title path, so nothing is restorable.
        if (order.Count == 0) return new PackRevertResult(false, "REVERT_NONE", target, true);

        // 쓰기 전 선검증: 현재 파일이 어느 적용 결과 또는 원본과 같아야 하고(아니면 TAMPERED),
        // 원본 백업본이 있고 원본 해시와 맞아야 한다.
        foreach (var key in order)
        {
            var plan = plans[key];
            var dst = UpdatePaths.SafeJoin(gameFolder, plan.Earliest.RelativePath);
            // A path that SafeJoin rejects stops the revert before any write. Because of this
            // check, later loops can use dst without a null test.
            if (dst == null) return new PackRevertResult(false, "BLOCKED_PATH", target, true);
            if (File.Exists(dst))
            {
                string hash;
                try { hash = UpdateDownloader.Sha256OfFile(dst); }
                catch { return new PackRevertResult(false, "BAD_BACKUP", target, true); }   // 잠긴 파일 등 — 쓰기 전 중단
                bool isNew = plan.KnownNew.Contains(hash);
                // Matching the original only counts when the path had one, so a path that was new
                // can pass only through a known new hash. A missing file passes this check.
                bool isOld = plan.Earliest.HadOriginal && plan.Earliest.OldSha256 != null && hash.Equals(plan.Earliest.OldSha256, StringComparison.OrdinalIgnoreCase);
                if (!isNew && !isOld) return new PackRevertResult(false, "TAMPERED", target, true);
            }
            if (plan.Earliest.HadOriginal)
            {
                var back = UpdatePaths.SafeJoin(plan.EarliestDir, plan.Earliest.RelativePath);
                // An original can only be restored from the Earliest set's own copy; copies in
                // later sets are never used.
                if (back == null || !File.Exists(back)) return new PackRevertResult(false, "BAD_BACKUP", target, true);
                try
                {
                    // When OldSha256 is null the copy is only required to exist, and its content
                    // is not compared.
                    if (plan.Earliest.OldSha256 != null && !UpdateDownloader.Sha256OfFile(back).Equals(plan.Earliest.OldSha256, StringComparison.OrdinalIgnoreCase))
                        return new PackRevertResult(false, "BAD_BACKUP", target, true);
                }
                catch { return new PackRevertResult(false, "BAD_BACKUP", target, true); }
            }
        }
        // 되돌리기 전에 현재 파일을 임시 보관 — 되돌리기가 실패하면 이것으로 원위치한다.
        string snap = Path.Combine(Path.GetTempPath(),
            "ixmeto-revert-snapshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Path.GetRandomFileName());
        // The timestamp plus a random name keeps two reverts from sharing one snapshot folder.
        try
        {
            Directory.CreateDirectory(snap);
            foreach (var key in order)
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, plans[key].Earliest.RelativePath);
                // Paths with no current file get no snapshot copy; in rollback, that absence means
                // the file should be deleted again.
                if (File.Exists(dst))
                {
                    var s = UpdatePaths.SafeJoin(snap, plans[key].Earliest.RelativePath)!;
                    Directory.CreateDirectory(Path.GetDirectoryName(s)!);
                    File.Copy(dst, s, true);
                }
            }
        }
        catch (Exception ex)
        {
            // Failing here leaves game files untouched; the partly filled snapshot folder is not
            // removed.
            return new PackRevertResult(false, "UPDATE_FAILED: 임시 보관 실패 — " + ex.Message, target, true);
        }
        // Each path is tried independently; a failure only clears all, so the remaining paths are
        // still restored.
        bool all = true;
        foreach (var key in order)
        {
            var plan = plans[key];
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, plan.Earliest.RelativePath);
                if (plan.Earliest.HadOriginal)
                {
                    bool needsRestore = true;
                    // A file that already holds the original hash is not copied again. Without
                    // OldSha256 it is always overwritten.
                    if (File.Exists(dst) && plan.Earliest.OldSha256 != null)   // 이미 원본이면 skip
                        needsRestore = !UpdateDownloader.Sha256OfFile(dst!).Equals(plan.Earliest.OldSha256, StringComparison.OrdinalIgnoreCase);
                    if (needsRestore)
                    {
                        // The null-forgiving operator relies on the pre-check, which already
                        // confirmed this copy exists and matches its hash.
                        var back = UpdatePaths.SafeJoin(plan.EarliestDir, plan.Earliest.RelativePath)!;  // 선검증에서 존재·해시 확인됨
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        File.Copy(back, dst!, true);
                    }
                }
                else if (File.Exists(dst))
                    File.Delete(dst);   // 원래 없던 파일은 지운다
            }
            catch { all = false; }
        }
        // 확인: 교체 경로는 원본 해시, 신규 경로는 없어야 한다.
        foreach (var key in order)
        {
            // Re-reads the disk instead of trusting the copy step. A replaced path must exist with
            // the original hash (when known), and a new path must be gone.
            var plan = plans[key];
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, plan.Earliest.RelativePath);
                if (plan.Earliest.HadOriginal)
                {
                    if (!File.Exists(dst)) { all = false; continue; }
                    if (plan.Earliest.OldSha256 != null && !UpdateDownloader.Sha256OfFile(dst!).Equals(plan.Earliest.OldSha256, StringComparison.OrdinalIgnoreCase))
                        all = false;
                }
                else if (File.Exists(dst))
                    all = false;
            }
            catch { all = false; }
        }
        if (all)
        {
            // 성공: 임시 보관본과 백업 set을 모두 정리한다.
            try { Directory.Delete(snap, true); } catch { }
            // On success every set in dirs is deleted, and deletion errors are ignored, so a
            // leftover folder does not turn success into failure.
            foreach (var d in dirs)
                try { Directory.Delete(d, true); } catch { }
            return new PackRevertResult(true, "REVERT_OK", target, true);
        }
        // 실패: 임시 보관본으로 원위치를 시도한다.
        bool recovered = true;
        // Rollback puts back what the snapshot holds. A path without a snapshot copy did not exist
        // before the revert, so it is deleted.
        foreach (var key in order)
        {
            var plan = plans[key];
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, plan.Earliest.RelativePath);
                var s = UpdatePaths.SafeJoin(snap, plan.Earliest.RelativePath);
                if (s != null && File.Exists(s))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(s, dst!, true);
                }
                else if (File.Exists(dst)) File.Delete(dst);
            }
            catch { recovered = false; }
        }
        // The snapshot is kept when rollback fails, so the pre-revert files can still be found in
        // the temp folder.
        if (recovered) { try { Directory.Delete(snap, true); } catch { } }
        // Ok is false even if rollback succeeded; Recovered reports whether the snapshot was fully
        // put back.
        return new PackRevertResult(false, "UPDATE_FAILED: 복원 실패", target, recovered);
    }

    /// <summary>
    /// Same flow as RevertLatest, but for one caller-given set with every entry in it and no
    /// title-path filter.
    /// </summary>
    public static PackRevertResult Revert(string gameFolder, string backupDir, Func<bool>? isGameRunning = null)
    {
        // 쓰기 전 실행 중 체크 — 기본은 GameProcess.IsRunning.
        if ((isGameRunning ?? (() => GameProcess.IsRunning(gameFolder)))()) return new PackRevertResult(false, "GAME_RUNNING", backupDir, true);
        var manifest = BackupManifest.Load(backupDir);
        if (manifest == null) return new PackRevertResult(false, "BAD_BACKUP", backupDir, true);

        // 쓰기 전 선검증:
        // ① 현재 파일이 적용 결과(NewSha256) 또는 원본(OldSha256)과 일치해야 한다 — 아니면 TAMPERED.
        // ② 교체 경로는 백업본이 있고 원본 해시와 맞아야 한다.
        foreach (var f in manifest.Files)
        {
            var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
            if (dst == null) return new PackRevertResult(false, "BLOCKED_PATH", backupDir, true);
            if (File.Exists(dst))
            {
                string hash;
                try { hash = UpdateDownloader.Sha256OfFile(dst); }
                catch { return new PackRevertResult(false, "BAD_BACKUP", backupDir, true); }   // 잠긴 파일 등 — 쓰기 전 중단
                // With a single set there is exactly one expected new hash, compared
                // case-insensitively.
                bool isNew = hash.Equals(f.NewSha256, StringComparison.OrdinalIgnoreCase);
                bool isOld = f.HadOriginal && f.OldSha256 != null && hash.Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase);
                if (!isNew && !isOld) return new PackRevertResult(false, "TAMPERED", backupDir, true);
            }
            if (f.HadOriginal)
            {
                var back = UpdatePaths.SafeJoin(backupDir, f.RelativePath);
                if (back == null || !File.Exists(back)) return new PackRevertResult(false, "BAD_BACKUP", backupDir, true);
                try
                {
                    // Read errors on the backup copy also end up as BAD_BACKUP, still before any
                    // write.
                    if (f.OldSha256 != null && !UpdateDownloader.Sha256OfFile(back).Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase))
                        return new PackRevertResult(false, "BAD_BACKUP", backupDir, true);
                }
                catch { return new PackRevertResult(false, "BAD_BACKUP", backupDir, true); }  // 잠긴/훼손 백업본 — 쓰기 전 중단
            }
        }
        // 되돌리기 전에 현재 파일을 임시 보관 — 되돌리기가 실패하면 이것으로 원위치한다.
        string snap = Path.Combine(Path.GetTempPath(),
            "ixmeto-revert-snapshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Path.GetRandomFileName());
        try
        {
            // The snapshot is taken only after every pre-check has passed.
            Directory.CreateDirectory(snap);
            foreach (var f in manifest.Files)
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (File.Exists(dst))
                {
                    var s = UpdatePaths.SafeJoin(snap, f.RelativePath)!;
                    Directory.CreateDirectory(Path.GetDirectoryName(s)!);
                    File.Copy(dst, s, true);
                }
            }
        }
        catch (Exception ex)
        {
            return new PackRevertResult(false, "UPDATE_FAILED: 임시 보관 실패 — " + ex.Message, backupDir, true);
        }
        bool all = true;
        foreach (var f in manifest.Files)
        {
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (f.HadOriginal)
                {
                    bool needsRestore = true;
                    if (File.Exists(dst) && f.OldSha256 != null)   // 이미 원본이면 skip
                        needsRestore = !UpdateDownloader.Sha256OfFile(dst!).Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase);
                    if (needsRestore)
                    {
                        // SafeJoin(쓰기 루트 밖 이탈 차단) 후에만 백업 경로를 읽는다 — 선검증에서 존재·해시 확인됨.
                        var back = UpdatePaths.SafeJoin(backupDir, f.RelativePath)!;
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        File.Copy(back, dst!, true);
                    }
                }
                else
                {
                    // Deleting a missing file is skipped, so a path that was never installed
                    // counts as already reverted.
                    if (File.Exists(dst)) File.Delete(dst);   // 원래 없던 파일은 지운다
                }
            }
            catch { all = false; }
        }
        // 확인: 교체 경로는 원본 해시, 신규 경로는 없어야 한다.
        foreach (var f in manifest.Files)
        {
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (f.HadOriginal)
                {
                    if (!File.Exists(dst)) { all = false; continue; }
                    if (f.OldSha256 != null && !UpdateDownloader.Sha256OfFile(dst!).Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase))
                        all = false;
                }
                else if (File.Exists(dst))
                    all = false;
            }
            catch { all = false; }
        }
        // Unlike RevertLatest, a successful Revert removes only the snapshot; the backup set at
        // backupDir is left on disk.
        if (all)
        {
            // 성공: 임시 보관본 정리.
            try { Directory.Delete(snap, true); } catch { }
            return new PackRevertResult(true, "REVERT_OK", backupDir, true);
        }
        // 실패: 임시 보관본으로 원위치를 시도한다.
        bool recovered = true;
        foreach (var f in manifest.Files)
        {
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                var s = UpdatePaths.SafeJoin(snap, f.RelativePath);
                if (s != null && File.Exists(s))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(s, dst!, true);
                }
                else if (File.Exists(dst)) File.Delete(dst);
            }
            catch { recovered = false; }
        }
        if (recovered) { try { Directory.Delete(snap, true); } catch { } }
        return new PackRevertResult(false, "UPDATE_FAILED: 복원 실패", backupDir, recovered);
    }

    /// <summary>
    /// Per-path merge state for RevertLatest, built from all backup sets.
    /// </summary>
    private sealed class RevertPlan
    {
        /// <summary>
        /// Set folder that holds the backup copy for this path; restore reads only from here.
        /// </summary>
        public string EarliestDir;
        /// <summary>
        /// Entry from the first set to name the path; it decides HadOriginal and the original hash.
        /// </summary>
        public BackupFileEntry Earliest;
        /// <summary>
        /// Case-insensitive set of every NewSha256 recorded for the path across all sets.
        /// </summary>
        public HashSet<string> KnownNew;

        public RevertPlan(string earliestDir, BackupFileEntry earliest, HashSet<string> knownNew)
        {
            EarliestDir = earliestDir;
            Earliest = earliest;
            KnownNew = knownNew;
        }
    }
}
