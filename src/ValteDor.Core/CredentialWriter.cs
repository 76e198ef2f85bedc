namespace ValteDor;

/// <summary>
/// Writes the server credential file: a header comment block followed by the credential line.
/// </summary>
public static class CredentialWriter
{
    /// <summary>Split credential string by v1 shape into credential_id+secret. Pure function.</summary>
    public static bool TrySplit(string? credential, out string credentialId, out string secret)
    {
        // Both outs are set first so they hold "" on every false return.
        credentialId = "";
        secret = "";
        if (string.IsNullOrEmpty(credential)) return false;
        var parts = credential.Split('.');
        // Only "dc1.<id>.<secret>" is accepted. "dc1.abc.xyz" gives id "abc" and secret "xyz".
        // "dc1.a.b.c" has four parts and fails.
        if (parts.Length != 3 || parts[0] != "dc1" || parts[1].Length == 0 || parts[2].Length == 0)
            return false;
        credentialId = parts[1];
        secret = parts[2];
        return true;
    }

    /// <summary>Produce credential file text by header + one credential line</summary>
    public static string BuildFileText(string loginId, string credential)
    {
        // The shape is checked before anything is written. Only the id goes in the header, and the
        // full credential is the last line.
        if (!TrySplit(credential, out var credentialId, out _))
            throw new ArgumentException("자격 형식이 아닙니다.", nameof(credential));
        // Seconds since the Unix epoch, UTC.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return
            "# durango-server credential - KEEP PRIVATE. One person, one credential.\n"
            + "# account: acct:login:" + loginId + "\n"
            + "# credential_id: " + credentialId + "\n"
            + $"# issued_at_unix: {now}\n"
            + credential + "\n";
    }

    /// <summary>Test hook that replaces the temporary file writer.</summary>
    public static Action<string, string>? TestTmpWriter { get; set; }

    /// <summary>Writes a temp file in the target folder, then puts it in place of the final file with Replace/Move</summary>
    public static void WriteFile(string path, string loginId, string credential)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits beside the target so the swap stays within one folder. A bare file
        // name falls back to the current directory.
        string tmp = Path.Combine(dir ?? ".", ".tmp-" + Path.GetRandomFileName());
        try
        {
            (TestTmpWriter ?? File.WriteAllText)(tmp, BuildFileText(loginId, credential));
            if (File.Exists(path))
            {
                // If Replace fails, an overwriting Move is used instead.
                try { File.Replace(tmp, path, null); }
                catch { File.Move(tmp, path, true); }
            }
            else File.Move(tmp, path);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { }
            throw;
        }
    }

    /// <summary> Whether path is actually placed inside folder after full path resolution (guard against path leaks/traversal)</summary>
    public static bool IsInsideFolder(string folder, string path)
    {
        try
        {
            // The trailing separator stops "C:\a" from matching "C:\ab\x". The folder path itself
            // returns false.
            var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(f, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
