/*
 * Tests for title-pack installs, reverting pack backups, and the BepInEx and plugin component
 * installers, each run in a throwaway game folder. Pack installs go through a local helper that
 * always reports the game as not running. Each test then checks result codes, file contents and
 * whether backup sets remain. Zip archives for the BepInEx cases are built in memory, so an
 * archive with an entry that climbs out of the folder can be handed to the installer.
 */
using System.IO.Compression;
using System.Text;

namespace ValteDor.Tests;

public class BackupTests
{
    private static readonly string Movie = UpdatePaths.AllowedPackInstalls[2];
    /// <summary>
    /// Two of the allowed pack install paths. The copy-failure test matches Logo only by its
    /// logo.png ending, so that test relies on this index pointing at a path with that suffix.
    /// </summary>
    private static readonly string Logo = UpdatePaths.AllowedPackInstalls[1];

    /// <summary>
    /// The last argument is the is-game-running check. It is fixed to false, so these installs are
    /// never refused for a running game.
    /// </summary>
    private static PackInstallResult Install(GameFolder game, params (ManifestFile, byte[])[] items) =>
        PackInstaller.Install(game.Path, items, () => false);

    /// <summary>
    /// Builds a zip with one text entry per (name, text) pair. The archive is opened with leaveOpen
    /// true and disposed before ToArray, so the finished archive is written and the stream can
    /// still be read.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(archive.CreateEntry(name).Open())) w.Write(text);
        return ms.ToArray();
    }

    [Fact]
    public void TitlePack_InstallTwiceThenRevertLatest_BringsOriginalBack()
    {
        // withBepInEx writes the marker file. Pack installs need it, as the NEED_BEPINEX case
        // further down shows.
        using var game = new GameFolder(withBepInEx: true);
        game.Write(Movie, "original movie");
        Assert.False(PackReverter.HasBackups(game.Path));

        // Two installs in a row. The first replaces an existing movie and adds a logo that did not
        // exist before.
        Assert.Equal("UPDATE_APPLIED", Install(game, GameFolder.Item(Movie, "movie v1"), GameFolder.Item(Logo, "logo v1")).Code);
        Assert.Equal("UPDATE_APPLIED", Install(game, GameFolder.Item(Movie, "movie v2")).Code);
        Assert.Equal(("movie v2", "logo v1"), (game.Read(Movie), game.Read(Logo)));
        Assert.True(PackReverter.HasBackups(game.Path));

        // After two installs, one RevertLatest call is expected to return the movie to its
        // pre-install text, remove the logo and leave no backups.
        Assert.Equal("REVERT_OK", PackReverter.RevertLatest(game.Path, () => false).Code);
        Assert.Equal("original movie", game.Read(Movie));
        Assert.False(File.Exists(game.Full(Logo)));
        Assert.False(PackReverter.HasBackups(game.Path));
    }

    [Fact]
    public void RevertLatest_RefusesWithoutBackupsWhileRunningAfterTamperingOrBadBackup()
    {
        using var game = new GameFolder(withBepInEx: true);
        // With no backup set at all, the revert reports REVERT_NONE.
        Assert.Equal("REVERT_NONE", PackReverter.RevertLatest(game.Path, () => false).Code);

        game.Write(Movie, "original");
        var set = Install(game, GameFolder.Item(Movie, "new")).BackupDir!;
        // The same revert is refused with GAME_RUNNING when the running check returns true.
        Assert.Equal("GAME_RUNNING", PackReverter.RevertLatest(game.Path, () => true).Code);

        // A hand edit makes the file differ from what the install wrote. The revert answers
        // TAMPERED and leaves the edit in place.
        game.Write(Movie, "changed by hand");
        Assert.Equal("TAMPERED", PackReverter.RevertLatest(game.Path, () => false).Code);
        Assert.Equal("changed by hand", game.Read(Movie));

        // The installed text is put back first so that only the broken restore-manifest is wrong.
        // BackupManifest.Load returns null for JSON it cannot read, the revert reports BAD_BACKUP,
        // and the set is kept.
        game.Write(Movie, "new");
        File.WriteAllText(Path.Combine(set, UpdatePaths.RestoreManifestName), "{ broken");
        Assert.Equal("BAD_BACKUP", PackReverter.RevertLatest(game.Path, () => false).Code);
        Assert.Equal("new", game.Read(Movie));
        Assert.True(PackReverter.HasBackups(game.Path));
    }

    [Fact]
    public void Revert_RestoresOneGivenSet()
    {
        using var game = new GameFolder(withBepInEx: true);
        Install(game, GameFolder.Item(Movie, "v1"));
        var second = Install(game, GameFolder.Item(Movie, "v2"), GameFolder.Item(Logo, "logo"));

        // Reverting only the second set restores what that install replaced: v1 for the movie, and
        // no logo, since none existed before it.
        Assert.Equal("REVERT_OK", PackReverter.Revert(game.Path, second.BackupDir!, () => false).Code);
        Assert.Equal("v1", game.Read(Movie));
        Assert.False(File.Exists(game.Full(Logo)));
    }

    [Fact]
    public void PackInstall_CopyFailureKeepsOriginals_NeedsBepInEx()
    {
        using var game = new GameFolder(withBepInEx: true);
        game.Write(Movie, "original");
        // The static hook fails the copy only for a path inside this game folder that ends in
        // logo.png, which is the second item. Because it is static, the finally block resets it so
        // that other tests are not affected.
        PackInstaller.TestCopyFailure = p => p.StartsWith(game.Path) && p.EndsWith("logo.png");
        try
        {
            var r = Install(game, GameFolder.Item(Movie, "new"), GameFolder.Item(Logo, "logo"));
            // StartsWith leaves room for detail after the code. Recovered must be true, and the
            // original movie and the missing logo confirm the rollback.
            Assert.StartsWith("UPDATE_FAILED", r.Code);
            Assert.True(r.Recovered);
            Assert.Equal("original", game.Read(Movie));
            Assert.False(File.Exists(game.Full(Logo)));
        }
        finally { PackInstaller.TestCopyFailure = null; }

        // A folder without the BepInEx marker gets NEED_BEPINEX for a pack install.
        using var bare = new GameFolder();
        Assert.Equal("NEED_BEPINEX", Install(bare, GameFolder.Item(Movie, "new")).Code);
    }

    [Fact]
    public void BepInEx_InstallsZip_BlocksEscapingEntry()
    {
        using var game = new GameFolder();
        // The zip's own hash serves as the expected sha256. NeedsBepInEx is true until this exact
        // zip is recorded in BepInExState.
        byte[] zip = Zip((UpdatePaths.BepInExMarker, "core"), ("winhttp.dll", "proxy"));
        string sha = UpdateDownloader.Sha256OfBytes(zip);
        Assert.True(ComponentInstaller.NeedsBepInEx(game.Path, sha));

        Assert.Equal("UPDATE_APPLIED", ComponentInstaller.InstallBepInEx(game.Path, zip, zip.Length, sha).Code);
        Assert.Equal(("core", "proxy"), (game.Read(UpdatePaths.BepInExMarker), game.Read("winhttp.dll")));
        Assert.Equal(sha, BepInExState.Load(game.Path)!.ZipSha256);
        Assert.False(ComponentInstaller.NeedsBepInEx(game.Path, sha));

        using var other = new GameFolder();
        // The ../evil.dll entry would land outside the game folder. The folder must still hold
        // only the game executable afterward, so not even the marker entry was written.
        byte[] bad = Zip((UpdatePaths.BepInExMarker, "core"), ("../evil.dll", "x"));
        Assert.Equal("BLOCKED_PATH", ComponentInstaller.InstallBepInEx(other.Path, bad, bad.Length, UpdateDownloader.Sha256OfBytes(bad)).Code);
        Assert.Equal(new[] { other.Full("Durango.exe") }, Directory.GetFileSystemEntries(other.Path));
    }

    [Fact]
    public void Plugin_ReplacedWithBackup_SameDllSkipped()
    {
        using var game = new GameFolder();
        game.Write(UpdatePaths.PluginInstall, "old plugin");
        byte[] dll = Encoding.UTF8.GetBytes("new plugin");
        string sha = UpdateDownloader.Sha256OfBytes(dll);

        var r = ComponentInstaller.InstallPlugin(game.Path, dll, dll.Length, sha);
        Assert.Equal("UPDATE_APPLIED", r.Code);
        Assert.Equal("new plugin", game.Read(UpdatePaths.PluginInstall));
        // The old plugin is kept in the returned backup set at the same relative path, and that
        // set sits directly under the update-backup folder.
        Assert.Equal("old plugin", File.ReadAllText(Path.Combine(r.BackupDir!, UpdatePaths.PluginInstall)));
        Assert.Equal(game.Full(UpdatePaths.UpdateBackupDir), Path.GetDirectoryName(r.BackupDir));

        // Installing the same bytes again must equal a result with code UPDATE_OK and Skipped set.
        Assert.Equal(new ComponentResult(true, "UPDATE_OK", null, true, Skipped: true), ComponentInstaller.InstallPlugin(game.Path, dll, dll.Length, sha));
    }
}
