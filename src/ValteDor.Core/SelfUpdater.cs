using System.Diagnostics;
using System.Reflection;

namespace ValteDor.Core;

/// <summary>
/// 런처 자신의 업데이트. 새 실행 파일은 옆에 받아 두고(StageNew), 이 프로세스가 끝나면
/// 작은 스크립트가 그것을 제자리로 옮기고 런처를 다시 켠 뒤 스스로 지운다.
/// </summary>
public static class SelfUpdater
{
    /// <summary>
    /// Picks the replace script's kind: a .cmd run by cmd.exe on Windows, a .sh run by /bin/sh
    /// elsewhere.
    /// </summary>
    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>지금 도는 런처의 버전(진입 어셈블리 버전 = 창 프로젝트의 Version).</summary>
    public static string OwnVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0";

    /// <summary>remote 가 올바른 버전이고 own 보다 높을 때만 true. 모양이 이상한 버전으로는 바꾸지 않는다.</summary>
    public static bool NeedsUpdate(string own, string remote) =>
        Version.TryParse(own, out var o) && Version.TryParse(remote, out var r) && Full(r) > Full(o);

    // 1.0.1 과 1.0.1.0 을 같게 본다.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>새 런처를 받아 두는 자리(exe 옆).</summary>
    public static string StagePath(string exe) => exe + ".new";

    private static string ScriptPath(string exe) => exe + (IsWindows ? ".update.cmd" : ".update.sh");

    /// <summary>크기·해시를 한 번 더 확인하고 StagePath 에 원자적으로 쓴다. 틀리면 UpdateException(SIZE_MISMATCH / HASH_MISMATCH).</summary>
    public static void StageNew(string exe, byte[] bytes, long size, string sha256)
    {
        // The size and hash are checked again here, so only bytes that match the manifest are ever
        // staged. A mismatch throws before anything is written.
        if (bytes.Length != size)
            throw new UpdateException("SIZE_MISMATCH", $"새 런처 크기가 다릅니다(기대 {size}, 실제 {bytes.Length}).");
        if (!UpdateDownloader.Sha256OfBytes(bytes).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("HASH_MISMATCH", "새 런처 해시가 다릅니다.");
        // The atomic write means the apply script never finds a half-written .new file.
        UpdateBackup.WriteFileAtomic(StagePath(exe), bytes);
    }

    /// <summary>
    /// exe 옆에 교체 스크립트를 쓰고 따로 띄운다. 스크립트는 pid 프로세스가 끝나길 기다려 받아 둔 파일을 exe 자리로 옮기고,
    /// 런처를 다시 켠 뒤 스스로 지운다. 호출한 쪽은 곧바로 창을 닫아 프로세스를 끝낸다.
    /// </summary>
    public static void LaunchApplyScriptAndExit(string exe, int pid)
    {
        string script = ScriptPath(exe);
        string staged = StagePath(exe);
        // The full path is taken first so the script's cd works even when exe was given relative
        // to the caller's current directory.
        string dir = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        if (IsWindows)
        {
            // The loop polls tasklist once a second until no line holds the pid between spaces, so
            // pid 12 doesn't match 123. Only after that can the running exe be overwritten. %~f0
            // is the script's own full path, so the script deletes itself last.
            File.WriteAllText(script,
                "@echo off\r\n"
                + ":wait\r\n"
                + $"tasklist /FI \"PID eq {pid}\" /NH | find \" {pid} \" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n"
                + $"move /Y \"{staged}\" \"{exe}\" >nul\r\n"
                + $"cd /d \"{dir}\"\r\n"
                + $"start \"\" \"{exe}\"\r\n"
                + "del \"%~f0\"\r\n");
            // cmd /c strips the outer pair of quotes, which leaves the script path quoted when it
            // contains spaces.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + script + "\"\"") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
        else
        {
            // kill -0 only tests whether the process exists. nohup and the trailing & keep the
            // relaunched launcher alive after the script exits.
            File.WriteAllText(script,
                "#!/bin/sh\n"
                + $"while kill -0 {pid} 2>/dev/null; do sleep 1; done\n"
                + $"mv -f {Quote(staged)} {Quote(exe)}\n"
                + $"cd {Quote(dir)}\n"
                + $"nohup mono {Quote(exe)} >/dev/null 2>&1 &\n"
                + "rm -f \"$0\"\n");
            Process.Start(new ProcessStartInfo("/bin/sh", "\"" + script + "\"") { UseShellExecute = false })?.Dispose();
        }
    }

    /// <summary>
    /// Each ' becomes '\'' (close the quote, add an escaped quote, reopen), so it's becomes
    /// 'it'\''s'.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>업데이트가 남길 수 있는 것(받아 둔 파일, 스크립트)을 지운다. 오류는 무시하고 런처를 막지 않는다.</summary>
    public static void CleanStale(string exe)
    {
        // A file that is missing or can't be deleted is skipped quietly and is tried again on the
        // next call.
        foreach (var path in new[] { StagePath(exe), ScriptPath(exe) })
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
    }
}
