/*
 * Brings a game folder in line with a server update manifest before the game starts. EnsureAsync
 * stops with a single NO_GAME item if the executable is missing. Otherwise it checks BepInEx, the
 * plugin, each title pack and then the PC plugin list in that order. It downloads only files whose
 * local hash differs and hands the bytes to the installers. Each component runs inside TryAsync,
 * so an exception in one becomes a failed item and the later components are still attempted.
 */
namespace ValteDor;

/// <summary>게임 폴더 하나에 대한 자동 갱신의 한 줄 결과예요. Changed 는 실제로 파일이 바뀐 때만 true.</summary>
public sealed record UpdateItemResult(string Name, bool Ok, string? Code, bool Changed);

/// <summary>
/// AllOk is false as soon as any item fails, including the lone NO_GAME item; EnsureAsync never
/// returns an empty list.
/// </summary>
public sealed record GameUpdateResult(List<UpdateItemResult> Items)
{
    public bool AllOk => Items.TrueForAll(i => i.Ok);
    public bool AnyChanged => Items.Exists(i => i.Changed);
}

/// <summary>
/// 게임 시작 전에 게임 파일을 서버 manifest 에 맞춰 갱신해요.
/// 게임이 없으면 멈추고, BepInEx · 서버 접속 plugin · 타이틀 pack · PC 플러그인 중 해시가 다른 파일만 받아 설치해요.
/// 받은 바이트는 해시로 검증하고, CDN 에서 실패하면 서버 주소로 다시 받아요.
/// </summary>
public static class GameUpdater
{
    public static async Task<GameUpdateResult> EnsureAsync(HttpClient http, string serverBase, UpdateManifest manifest,
        string gameFolder, Func<bool>? isGameRunning = null, Action<string>? progress = null, CancellationToken ct = default)
    {
        var items = new List<UpdateItemResult>();
        if (GameRunner.FindExe(gameFolder) == null)
        {
            items.Add(new UpdateItemResult("game", false, "NO_GAME", false));
            return new GameUpdateResult(items);
        }

        // NeedsBepInEx compares the installed copy against the manifest hash; when it reports
        // nothing to do, no item is added for BepInEx at all.
        if (manifest.Bepinex != null && ComponentInstaller.NeedsBepInEx(gameFolder, manifest.Bepinex.Sha256))
        {
            progress?.Invoke("BepInEx 받는 중…");
            items.Add(await TryAsync("bepinex", async () =>
            {
                byte[] bytes = await UpdateDownloader.DownloadWithCdnFallbackAsync(http, manifest.CdnBase, serverBase, manifest.Bepinex.File, manifest.Bepinex.Size, manifest.Bepinex.Sha256, ct);
                ComponentResult r = ComponentInstaller.InstallBepInEx(gameFolder, bytes, manifest.Bepinex.Size, manifest.Bepinex.Sha256);
                // Changed is reported as true here, but TryAsync keeps it only if the install
                // returned Ok.
                return (r.Ok, r.Code, true);
            }));
        }

        if (manifest.Plugin != null && ComponentInstaller.NeedsPlugin(gameFolder, manifest.Plugin.Sha256))
        {
            progress?.Invoke("플러그인 받는 중…");
            items.Add(await TryAsync("plugin", async () =>
            {
                byte[] bytes = await UpdateDownloader.DownloadWithCdnFallbackAsync(http, manifest.CdnBase, serverBase, manifest.Plugin.File, manifest.Plugin.Size, manifest.Plugin.Sha256, ct);
                ComponentResult r = ComponentInstaller.InstallPlugin(gameFolder, bytes, manifest.Plugin.Size, manifest.Plugin.Sha256);
                return (r.Ok, r.Code, true);
            }));
        }

        foreach (ManifestPack pack in manifest.Packs)
        {
            progress?.Invoke("타이틀 팩(" + pack.Name + ") 확인 중…");
            items.Add(await TryAsync("pack:" + pack.Name, async () =>
            {
                var files = new List<(ManifestFile, byte[])>();
                foreach (ManifestFile f in pack.Files)
                {
                    string? local = UpdatePaths.SafeJoin(gameFolder, f.Install);
                    // A file counts as current only if its install path joins safely, the file
                    // exists and its SHA-256 matches ignoring case; a null SafeJoin result always
                    // forces a download.
                    bool same = local != null && File.Exists(local) && UpdateDownloader.Sha256OfFile(local).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (!same)
                    {
                        byte[] bytes = await UpdateDownloader.DownloadWithCdnFallbackAsync(http, manifest.CdnBase, serverBase, f.File, f.Size, f.Sha256, ct);
                        files.Add((f, bytes));
                    }
                }
                // Every file already matched, so the installer is skipped and the pack is reported
                // OK with Changed false.
                if (files.Count == 0) return (true, "UPDATE_OK", false);
                // Packs pass no backup directory, unlike the PC plugin step below, which passes
                // PluginBackupDir.
                PackInstallResult r = PackInstaller.Install(gameFolder, files, isGameRunning, null);
                return (r.Ok, r.Code, r.Ok);
            }));
        }

        if (manifest.Plugins != null)
        {
            progress?.Invoke("PC 플러그인 확인 중…");
            items.Add(await TryAsync("plugins", async () =>
            {
                // The plugin list itself is always downloaded when the manifest names one, because
                // the file entries to compare are only known after parsing it.
                byte[] mb = await UpdateDownloader.DownloadWithCdnFallbackAsync(http, manifest.CdnBase, serverBase,
                    manifest.Plugins.File, manifest.Plugins.Size, manifest.Plugins.Sha256, ct);
                PluginManifest pm;
                // A parse failure is rethrown as UpdateException with BAD_RESPONSE, so TryAsync
                // reports that code instead of the generic UPDATE_FAILED.
                try { pm = PluginManifest.Parse(System.Text.Encoding.UTF8.GetString(mb)); }
                catch (InvalidDataException e) { throw new UpdateException("BAD_RESPONSE", "플러그인 manifest 모양이 이상합니다: " + e.Message, e); }
                var files = new List<(ManifestFile, byte[])>();
                foreach (ManifestFile f in pm.Files)
                {
                    string? local = UpdatePaths.SafeJoin(gameFolder, f.Install);
                    bool same = local != null && File.Exists(local) && UpdateDownloader.Sha256OfFile(local).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (!same)
                    {
                        byte[] bytes = await UpdateDownloader.DownloadWithCdnFallbackAsync(http, manifest.CdnBase, serverBase, f.File, f.Size, f.Sha256, ct);
                        files.Add((f, bytes));
                    }
                }
                if (files.Count == 0) return (true, "UPDATE_OK", false);
                PackInstallResult r = PackInstaller.Install(gameFolder, files, isGameRunning, UpdatePaths.PluginBackupDir);
                return (r.Ok, r.Code, r.Ok);
            }));
        }

        // Nothing needed work, e.g. no BepInEx or plugin change, no packs and no plugin list, so
        // one "all" item marks the run as OK and unchanged.
        if (items.Count == 0) items.Add(new UpdateItemResult("all", true, "UPDATE_OK", false));
        return new GameUpdateResult(items);
    }

    private static async Task<UpdateItemResult> TryAsync(string name, Func<Task<(bool Ok, string Code, bool Changed)>> run)
    {
        // Any other exception, including cancellation through ct, becomes an UPDATE_FAILED item,
        // so EnsureAsync keeps going with the next component instead of throwing.
        try
        {
            var r = await run();
            // Changed requires Ok, so a failed install never counts as a change in AnyChanged.
            return new UpdateItemResult(name, r.Ok, r.Code, r.Ok && r.Changed);
        }
        catch (UpdateException e) { return new UpdateItemResult(name, false, e.Code, false); }
        catch (Exception) { return new UpdateItemResult(name, false, "UPDATE_FAILED", false); } // 예상 못 한 오류는 한 가지 코드로 묶어요
    }
}
