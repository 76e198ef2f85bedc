namespace ValteDor;

using System.Diagnostics;

/// <summary>
/// Check whether the game is already running. Verify actual path when possible. When path cannot be read (permission, etc.),
/// count as "running" because the game can already have files open.
/// </summary>
public static class GameProcess
{
    /// <summary>Whether Durango.exe directly under gameFolder is running</summary>
    public static bool IsRunning(string gameFolder)
    {
        try
        {
            string expected = Path.GetFullPath(Path.Combine(gameFolder, "Durango.exe"));
            // Only a process whose main module path equals this exact exe counts. Durango copies
            // in other folders are ignored.
            foreach (var proc in Process.GetProcessesByName("Durango"))
            {
                try
                {
                    // Reading MainModule can throw, for example when access is denied. That case
                    // returns true.
                    try
                    {
                        string? fileName = proc.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(fileName)
                            && string.Equals(Path.GetFullPath(fileName), expected, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; }    // Unreadable counts as running
                }
                finally { proc.Dispose(); }
            }
        }
        catch { }
        // Reached when no process matches, or when listing processes itself fails.
        return false;
    }
}
