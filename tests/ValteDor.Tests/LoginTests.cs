/*
 * Tests for the login client, the credential file, rewriting the game's cfg text and launcher
 * settings. The login tests use a TestServer whose handler returns a fixed status and body. The
 * request log is used to check the exact JSON that was posted.
 */
using System.Text;

namespace ValteDor.Tests;

public class LoginTests
{
    private static byte[] Json(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task Login_WritesCredentialAndCfg()
    {
        // Every request gets this same success body, whatever is posted.
        using var server = new TestServer((_, _) => (200, Json("{\"ok\":true,\"credential\":\"dc1.abc123.s3cret\"}")));
        using var game = new GameFolder();
        using var http = LoginClient.CreateHttpClient();

        var result = await new LoginClient(http, server.Base).LoginAsync("tester01", "pw 1");

        Assert.True(result.Ok);
        // A log line is method, path and body, so this pins the field names, their order and the
        // fixed client value launcher.
        Assert.Contains("POST /account/login {\"loginId\":\"tester01\",\"password\":\"pw 1\",\"client\":\"launcher\"}", server.Requests);

        string credPath = GameRunner.DefaultCredentialPath(game.Path);
        // The credential's middle part, abc123, is expected as credential_id in the header, and
        // the account is written as acct:login: plus the login id.
        CredentialWriter.WriteFile(credPath, "tester01", result.CredentialOrCode);
        string cred = File.ReadAllText(credPath);
        Assert.StartsWith("# durango-server credential", cred);
        Assert.Contains("# account: acct:login:tester01\n# credential_id: abc123\n", cred);
        Assert.EndsWith("\ndc1.abc123.s3cret\n", cred);
        // Only the credential file is left in its directory, so no temporary file remains.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(credPath)!));

        // The sample has a comment containing '=', an existing Server section, and another section
        // that also has HttpPort.
        string cfg = "# 주석 = 그대로\n[Server]\nEnabled = false\nAddress = old.example\nClusterModeOverride = Online\n\n[Other]\nHttpPort = 1\n";
        string t = LoginCfg.ApplyLogin(cfg, "game.example", 18190, credPath);
        Assert.Equal("true", CfgFile.GetValue(t, "Server", "Enabled"));
        Assert.Equal("game.example", CfgFile.GetValue(t, "Server", "Address"));
        // HttpPort is added under Server while Other keeps 1, so keys are matched per section.
        Assert.Equal("18190", CfgFile.GetValue(t, "Server", "HttpPort"));
        Assert.Equal(credPath, CfgFile.GetValue(t, "Server", "CredentialFilePath"));
        // An existing ClusterModeOverride stays Online. With empty cfg text it is written as
        // Offline.
        Assert.Equal("Online", CfgFile.GetValue(t, "Server", "ClusterModeOverride"));
        Assert.Equal("1", CfgFile.GetValue(t, "Other", "HttpPort"));
        Assert.StartsWith("# 주석 = 그대로\n", t);
        Assert.Equal("Offline", CfgFile.GetValue(LoginCfg.ApplyLogin("", "a", 1, credPath), "Server", "ClusterModeOverride"));
    }

    [Fact]
    public async Task Login_ErrorPaths()
    {
        using var http = LoginClient.CreateHttpClient();
        using (var refused = new TestServer((_, _) => (200, Json("{\"ok\":false,\"code\":\"NOT_APPROVED\"}"))))
            Assert.Equal(LoginResult.Fail("NOT_APPROVED"), await new LoginClient(http, refused.Base).LoginAsync("a", "b"));
        // A 302 that carries a success body still gives BAD_RESPONSE.
        using (var moved = new TestServer((_, _) => (302, Json("{\"ok\":true,\"credential\":\"dc1.a.b\"}"))))
            Assert.Equal(LoginResult.Fail("BAD_RESPONSE"), await new LoginClient(http, moved.Base).LoginAsync("a", "b"));
        // https 도 localhost 도 아니면 보내지 않는다(보냈다면 NETWORK).
        Assert.Equal(LoginResult.Fail("INSECURE_URL"), await new LoginClient(http, "http://127.0.0.2:9").LoginAsync("a", "b"));
        // An unknown code gets the same message as BAD_RESPONSE.
        Assert.Equal(KoreanMessages.For("BAD_RESPONSE"), KoreanMessages.For("NO_SUCH_CODE"));
    }

    [Fact]
    public void CfgFile_AppendsSectionInsertsKeyAndSkipsComments()
    {
        string added = CfgFile.SetValue("[A]\nx = 1", "Server", "Enabled", "true");
        // A missing section is appended after a blank line.
        Assert.Equal("[A]\nx = 1\n\n[Server]\nEnabled = true", added);

        string inserted = CfgFile.SetValue("[Server]\nAddress = a\n[B]\nEnabled = false", "Server", "Enabled", "true");
        // A missing key is inserted right under its section header, not in section B, which has a
        // key of the same name.
        Assert.Equal("[Server]\nEnabled = true\nAddress = a\n[B]\nEnabled = false", inserted);

        string commented = "[Server]\n# Enabled = false\n";
        // A commented-out key does not count. GetValue finds nothing, and SetValue adds a live
        // line above the comment.
        Assert.Null(CfgFile.GetValue(commented, "Server", "Enabled"));
        Assert.Equal("[Server]\nEnabled = true\n# Enabled = false\n", CfgFile.SetValue(commented, "Server", "Enabled", "true"));
    }

    [Fact]
    public void Settings_SaveAndLoad_BrokenFileGivesDefaults()
    {
        using var dir = new GameFolder(withExe: false);
        string path = dir.Full("ValteDor/settings.json");
        new LauncherSettings { ServerBase = "http://127.0.0.1:18080", GameFolder = "/games/durango", RememberedId = "tester01" }.Save(path);

        var loaded = LauncherSettings.Load(path);
        Assert.Equal(("http://127.0.0.1:18080", "/games/durango", "tester01"), (loaded.ServerBase, loaded.GameFolder, loaded.RememberedId));

        File.WriteAllText(path, "{ broken");
        // Broken JSON loads as defaults instead of throwing. ServerBase is compared with the
        // default of a new instance.
        Assert.Equal(new LauncherSettings().ServerBase, LauncherSettings.Load(path).ServerBase);
    }
}
