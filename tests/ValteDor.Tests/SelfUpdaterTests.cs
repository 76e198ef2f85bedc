/*
 * Tests for the launcher's self-update: comparing versions, staging the new file with its size and
 * hash checks, cleaning up leftovers, and the replacement script. The script test uses a real
 * short-lived sleep process as the pid to wait on, then polls the folder until the swap is done.
 */
using System.Diagnostics;
using System.Text;
using ValteDor.Core;

namespace ValteDor.Tests;

public class SelfUpdaterTests
{
    [Fact]
    public void NeedsUpdate_OnlyForValidNewerVersion()
    {
        Assert.True(SelfUpdater.NeedsUpdate("1.0.0.0", "1.0.1"));
        Assert.False(SelfUpdater.NeedsUpdate("1.0.1.0", "1.0.1"));
        Assert.False(SelfUpdater.NeedsUpdate("1.2.0.0", "1.1.9"));
        Assert.False(SelfUpdater.NeedsUpdate("1.0.0.0", "v2-beta"));
    }

    [Fact]
    public void StageNew_ChecksBytes_CleanStaleRemovesLeftovers()
    {
        using var dir = new GameFolder(withExe: false);
        string exe = dir.Full("ValteDor.exe");
        File.WriteAllText(exe, "old launcher");
        byte[] bytes = Encoding.UTF8.GetBytes("new launcher");
        string sha = UpdateDownloader.Sha256OfBytes(bytes);

        Assert.Equal("SIZE_MISMATCH", Assert.Throws<UpdateException>(() => SelfUpdater.StageNew(exe, bytes, bytes.Length + 1, sha)).Code);
        Assert.Equal("HASH_MISMATCH", Assert.Throws<UpdateException>(() => SelfUpdater.StageNew(exe, bytes, bytes.Length, new string('0', 64))).Code);
        // Both failures throw before anything is written, so no staged file exists.
        Assert.False(File.Exists(SelfUpdater.StagePath(exe)));

        SelfUpdater.StageNew(exe, bytes, bytes.Length, sha);
        Assert.Equal("new launcher", File.ReadAllText(SelfUpdater.StagePath(exe)));
        // A leftover script is written here. CleanStale removes it and the staged file, leaving
        // only the exe.
        File.WriteAllText(exe + ".update.sh", "left behind");
        SelfUpdater.CleanStale(exe);
        Assert.Equal(new[] { exe }, Directory.GetFiles(dir.Path));
    }

    [Fact]
    public async Task ApplyScript_ReplacesExeAfterProcessExits()
    {
        using var dir = new GameFolder(withExe: false);
        string exe = dir.Full("ValteDor.exe");
        File.WriteAllText(exe, "old launcher");
        byte[] bytes = Encoding.UTF8.GetBytes("new launcher");
        SelfUpdater.StageNew(exe, bytes, bytes.Length, UpdateDownloader.Sha256OfBytes(bytes));
        // A one-second sleep process supplies the pid that the script waits on.
        using var running = Process.Start("sleep", "1");

        SelfUpdater.LaunchApplyScriptAndExit(exe, running.Id);
        // The exe is still unchanged right after launch, because the script waits for that process
        // to exit.
        Assert.Equal("old launcher", File.ReadAllText(exe));

        // Polls up to 100 times at 100 ms, about ten seconds, until only the exe remains. That
        // means the staged file was moved and the script deleted itself.
        for (int i = 0; i < 100 && Directory.GetFiles(dir.Path).Length > 1; i++) await Task.Delay(100);
        Assert.Equal(new[] { exe }, Directory.GetFiles(dir.Path));
        Assert.Equal("new launcher", File.ReadAllText(exe));
    }
}
