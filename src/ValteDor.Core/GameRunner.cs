/*
 * Finds the game executable in a game folder, starts it through the shell with the executable's
 * own folder as the working directory, and builds the paths of the credential file and the
 * redirect config under the folder's BepInEx directory.
 */
using System.Diagnostics;
namespace ValteDor;
public static class GameRunner
{
    public static string? FindExe(string gameFolder)
    {
        if (string.IsNullOrWhiteSpace(gameFolder)) return null;
        string p = Path.Combine(gameFolder, "Durango.exe");
        return File.Exists(p) ? p : null;
    }
    public static void Start(string exePath) =>
        Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath)!, UseShellExecute = true });
    public static string DefaultCredentialPath(string gameFolder) => Path.Combine(gameFolder, "BepInEx", "ixmeto-credential.txt");
    public static string CfgPath(string gameFolder) => Path.Combine(gameFolder, "BepInEx", "config", "durango.serverredirect.cfg");
}
