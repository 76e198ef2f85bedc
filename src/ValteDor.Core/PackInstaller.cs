namespace ValteDor;

/// <summary>팩 매니페스트의 파일 목록을 적용한 결과.</summary>
public sealed record PackInstallResult(
    bool Ok,
    string Code,
    string? BackupDir,
    List<string> Installed,
    List<string> Skipped,
    bool Recovered);

/// <summary>
/// manifest 파일 목록을 적용한다. 게임 실행 중이면 거부하고, 쓰기 전에 모든 경로·크기·해시를 검증하며,
/// 교체할 파일은 먼저 백업(파일 + BackupManifest 한 set)한 뒤 쓴다. 쓰기 도중 실패하면 백업으로 되돌리고,
/// 전부 성공일 때만 Ok.
/// </summary>
public static class PackInstaller
{
    /// <summary>테스트용: 백업 직후 per-file 쓰기에서 강제 예외. null이 아니면 매 파일마다 대상 경로로 호출 — 항상 false면 운영과 동일.</summary>
    public static Func<string, bool>? TestCopyFailure { get; set; }

    /// <summary>
    /// The order is checks, then verify all, then back up, then write. Nothing in the game folder
    /// changes until every path, size and hash has passed. Recovered is true whenever the folder is
    /// left as it was.
    /// </summary>
    public static PackInstallResult Install(
        string gameFolder,
        IReadOnlyList<(ManifestFile File, byte[] Bytes)> items,
        Func<bool>? isGameRunning = null,
        string? backupKind = null)    // 기본 .ixmeto-appearance-backups
    {
        // 게임이 도는 중에 파일을 바꾸지 않는다.
        if (GameRunner.FindExe(gameFolder) == null) return Fail("NO_GAME", null);
        // A passed delegate replaces the process check.
        if ((isGameRunning ?? (() => GameProcess.IsRunning(gameFolder)))()) return Fail("GAME_RUNNING", null);

        // BepInEx 코어 확인.
        var core = UpdatePaths.SafeJoin(gameFolder, UpdatePaths.BepInExMarker);
        if (core == null || !File.Exists(core)) return Fail("NEED_BEPINEX", null);

        // 1) 쓰기 루트 밖 경로는 차단하고, 쓰기 전에 모든 파일의 크기·해시를 검증한다.
        var safe = new List<(ManifestFile File, byte[] Bytes, string Dst)>();
        // An empty items list reaches the actionable.Count == 0 return and reports UPDATE_OK.
        foreach (var (mf, bytes) in items)
        {
            var dst = UpdatePaths.SafeJoin(gameFolder, mf.Install);
            if (dst == null) return Fail("BLOCKED_PATH", null);
            // Recovered is true here because nothing has been written yet.
            if (bytes.Length != mf.Size) return new PackInstallResult(false, "SIZE_MISMATCH", null, new(), new(), true);
            if (!UpdateDownloader.Sha256OfBytes(bytes).Equals(mf.Sha256, StringComparison.OrdinalIgnoreCase))
                return new PackInstallResult(false, "HASH_MISMATCH", null, new(), new(), true);
            safe.Add((mf, bytes, dst));
        }

        // 2) 교체할 것만 추린다(이미 같은 해시면 백업·쓰기 생략).
        var actionable = new List<(ManifestFile File, byte[] Bytes, string Dst)>();
        var skipped = new List<string>();
        foreach (var entry in safe)
        {
            // Files already at the target hash get no backup and no write; they are listed in
            // Skipped.
            if (File.Exists(entry.Dst) && UpdateDownloader.Sha256OfFile(entry.Dst)
                    .Equals(entry.File.Sha256, StringComparison.OrdinalIgnoreCase))
                skipped.Add(entry.File.Install);
            else actionable.Add(entry);
        }
        if (actionable.Count == 0)
            return new PackInstallResult(true, "UPDATE_OK", null, new(), skipped, true);

        // 3) 백업 디렉터리: 파일 + BackupManifest 한 set. 쓰기 단계에서 실패하면 이 set으로 복구.
        var manifest = new BackupManifest { GameFolder = gameFolder, CreatedAt = DateTime.Now.ToString("o") };
        string? backupDir;
        try
        {
            // Each install gets a fresh backup set, and earlier sets are left in place for
            // PackReverter.
            backupDir = UpdateBackup.NewBackupDir(gameFolder, backupKind ?? UpdatePaths.AppearanceBackupDir);
            foreach (var entry in actionable)
            {
                // Files that did not exist are recorded with HadOriginal false and a null old
                // hash, so Recover and the reverter delete them.
                bool had = File.Exists(entry.Dst);
                string? oldHash = had ? UpdateDownloader.Sha256OfFile(entry.Dst) : null;
                if (had)
                {
                    var back = UpdatePaths.SafeJoin(backupDir, entry.File.Install)!;
                    Directory.CreateDirectory(Path.GetDirectoryName(back)!);
                    File.Copy(entry.Dst, back, true);
                }
                manifest.Files.Add(new BackupFileEntry(UpdateBackup.ToStored(entry.File.Install), had, oldHash, entry.File.Sha256));
            }
            // The manifest is saved only after every copy succeeded, so a saved set always has its
            // backup files.
            manifest.Save(backupDir);
        }
        catch (Exception ex)
        {
            // The code carries extra text after "UPDATE_FAILED:", so UpdateMessages.For shows the
            // generic failure text. The game folder is still untouched at this point.
            return new PackInstallResult(false, $"UPDATE_FAILED: 백업 실패 — {ex.Message}", null, new(), skipped, true);
        }

        // 4) 원자 쓰기 + 실패 시 Recover.
        var installed = new List<string>();
        try
        {
            foreach (var entry in actionable)
            {
                // 테스트용 per-file 예외 주입.
                if (TestCopyFailure != null && TestCopyFailure.Invoke(entry.Dst)) throw new IOException("주입된 복사 실패");
                // Each file is re-hashed after writing, and a mismatch is treated like a write
                // error so Recover runs.
                UpdateBackup.WriteFileAtomic(entry.Dst, entry.Bytes);
                if (!UpdateDownloader.Sha256OfFile(entry.Dst).Equals(entry.File.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("설치 후 해시가 다릅니다: " + entry.File.Install);
                installed.Add(entry.File.Install);
            }
            return new PackInstallResult(true, "UPDATE_APPLIED", backupDir, installed, skipped, true);
        }
        catch (Exception ex)
        {
            // 일부가 이미 교체됐을 수 있어 원본으로 되돌린다.
            bool recovered = Recover(gameFolder, backupDir, manifest);
            return new PackInstallResult(false, "UPDATE_FAILED: " + ex.Message, backupDir, installed, skipped, recovered);
        }
    }

    /// <summary>교체한 파일은 백업본으로 되돌리고, 원래 없던 파일은 지운 뒤 최종 상태를 다시 확인한다.
    /// 하나라도 원래대로가 아니면 false.</summary>
    private static bool Recover(string gameFolder, string backupDir, BackupManifest manifest)
    {
        // A per-file error clears the flag but does not stop the remaining files. The second pass
        // checks the end state whatever the first pass managed.
        bool all = true;
        // 되돌리기.
        foreach (var f in manifest.Files)
        {
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (dst == null) { all = false; continue; }
                if (f.HadOriginal)
                {
                    bool needsRestore = true;
                    // With a null old hash, the backup copy is always written back.
                    if (File.Exists(dst) && f.OldSha256 != null)   // 이미 원본이면 다시 쓰지 않는다
                        needsRestore = !UpdateDownloader.Sha256OfFile(dst).Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase);
                    if (needsRestore)
                    {
                        // SafeJoin(쓰기 루트 밖 이탈 차단) 후에만 백업 경로를 읽는다.
                        var back = UpdatePaths.SafeJoin(backupDir, f.RelativePath);
                        if (back == null || !File.Exists(back)) { all = false; continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        File.Copy(back, dst, true);
                    }
                }
                else if (File.Exists(dst))
                    File.Delete(dst);                 // 원래 없던 파일 → 삭제
            }
            catch { all = false; }
        }
        // 확인: 교체 경로는 원본 해시, 신규 경로는 없어야 한다.
        foreach (var f in manifest.Files)
        {
            try
            {
                var dst = UpdatePaths.SafeJoin(gameFolder, f.RelativePath);
                if (dst == null) { all = false; continue; }
                if (f.HadOriginal)
                {
                    if (!File.Exists(dst)) { all = false; continue; }
                    if (f.OldSha256 != null && !UpdateDownloader.Sha256OfFile(dst).Equals(f.OldSha256, StringComparison.OrdinalIgnoreCase))
                        all = false;
                }
                else if (File.Exists(dst))
                    all = false;
            }
            catch { all = false; }
        }
        return all;
    }

    /// <summary>
    /// Recovered is true because these failures happen before any write.
    /// </summary>
    private static PackInstallResult Fail(string code, string? backupDir) =>
        new(false, code, backupDir, new List<string>(), new List<string>(), true);
}
