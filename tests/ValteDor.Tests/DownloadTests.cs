/*
 * Tests for parsing the update manifest, downloading files and running the whole game update
 * against a local file server. Site builds an in-memory server folder whose manifest lists every
 * part with the real hash and size of its bytes, so every download verifies. Only the
 * client-plugin install path changes between tests. The other tests feed hand-written manifest
 * JSON to the parser and check download size, hash, CDN fallback and URL refusal.
 */
using System.IO.Compression;
using System.Text;

namespace ValteDor.Tests;

public class DownloadTests
{
    private static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
    /// <summary>
    /// Sixty-four 'a' characters: a well-formed sha256 hex string that matches none of the payloads
    /// here.
    /// </summary>
    private static readonly string AnySha = new('a', 64);

    /// <summary>서버 폴더: manifest(launcher, bepinex zip, plugin, 타이틀 팩 1개, clientPlugins)와 그 파일들.</summary>
    private static Dictionary<string, byte[]> Site(string pluginInstall)
    {
        var files = new Dictionary<string, byte[]>();
        // Entry serves the bytes at /dl/ plus the relative path and returns the matching file,
        // sha256 and size JSON fields. Every manifest item therefore agrees with what the server
        // sends.
        string Entry(string rel, byte[] b)
        {
            files["/dl/" + rel] = b;
            return $"\"file\":\"{rel}\",\"sha256\":\"{UpdateDownloader.Sha256OfBytes(b)}\",\"size\":{b.Length}";
        }
        // The BepInEx zip holds only the marker entry with the text core, which the first update
        // test reads back.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(archive.CreateEntry(UpdatePaths.BepInExMarker).Open())) w.Write("core");
        // The client plugin list is itself a served file. It names one plugin at the given install
        // path, and the clientPlugins entry points to the list with the list's own hash and size.
        string plugins = $"{{\"files\":[{{{Entry("pc/plugins/p.dll", Bytes("pc plugin"))},\"install\":\"{pluginInstall}\"}}]}}";
        // Doubled braces are literal JSON braces. The title pack installs the logo bytes to the
        // second allowed pack path.
        files["/dl/manifest.json"] = Bytes("{"
            + $"\"launcher\":{{\"version\":\"1.0.0\",{Entry("launcher/ValteDor.exe", Bytes("exe"))}}},"
            + $"\"bepinex\":{{\"version\":\"5\",{Entry("bepinex.zip", zip.ToArray())}}},"
            + $"\"plugin\":{{\"version\":\"1\",{Entry("plugin.dll", Bytes("redirect"))}}},"
            + $"\"packs\":[{{\"name\":\"title\",\"version\":\"1\",\"files\":[{{{Entry("pc/pack/logo.png", Bytes("logo"))},\"install\":\"{UpdatePaths.AllowedPackInstalls[1]}\"}}]}}],"
            + $"\"clientPlugins\":{{{Entry("pc/plugins.json", Bytes(plugins))}}}}}");
        return files;
    }

    [Fact]
    public async Task GameUpdate_InstallsEachPartOnce()
    {
        // An install path under BepInEx/plugins is accepted for the client plugin.
        using var server = TestServer.Files(Site("BepInEx/plugins/P.dll"));
        using var game = new GameFolder();
        using var http = UpdateDownloader.CreateHttpClient();
        var manifest = await UpdateDownloader.GetManifestAsync(http, UpdatePaths.ManifestUrl(server.Base));

        var first = await GameUpdater.EnsureAsync(http, server.Base, manifest, game.Path, isGameRunning: () => false);
        // Items come back in the order bepinex, plugin, pack:title, plugins. The launcher part is
        // not among them.
        Assert.Equal(new[] { "bepinex", "plugin", "pack:title", "plugins" }, first.Items.Select(i => i.Name));
        Assert.True(first.AllOk && first.AnyChanged);
        Assert.Equal("core", game.Read(UpdatePaths.BepInExMarker));
        Assert.Equal("redirect", game.Read(UpdatePaths.PluginInstall));
        Assert.Equal("logo", game.Read(UpdatePaths.AllowedPackInstalls[1]));
        Assert.Equal("pc plugin", game.Read("BepInEx/plugins/P.dll"));
        Assert.True(PackReverter.HasBackups(game.Path));

        // A second run with the same manifest must report every item as UPDATE_OK and unchanged.
        var second = await GameUpdater.EnsureAsync(http, server.Base, manifest, game.Path, isGameRunning: () => false);
        Assert.All(second.Items, i => Assert.Equal((true, "UPDATE_OK", false), (i.Ok, i.Code, i.Changed)));
    }

    [Fact]
    public async Task GameUpdate_NoGameAndBadPluginList()
    {
        // An install path that climbs out of the game folder makes the plugin list fail to
        // validate.
        using var server = TestServer.Files(Site("../outside.dll"));
        using var http = UpdateDownloader.CreateHttpClient();
        var manifest = await UpdateDownloader.GetManifestAsync(http, UpdatePaths.ManifestUrl(server.Base));

        using (var empty = new GameFolder(withExe: false))
        {
            // Without the game executable, the update returns one NO_GAME item and nothing else.
            var none = await GameUpdater.EnsureAsync(http, server.Base, manifest, empty.Path);
            Assert.Equal(new UpdateItemResult("game", false, "NO_GAME", false), Assert.Single(none.Items));
        }

        using var game = new GameFolder();
        // Only the plugins item fails, with BAD_RESPONSE. No plugin backup folder and no file
        // beside the game folder may appear.
        var r = await GameUpdater.EnsureAsync(http, server.Base, manifest, game.Path, isGameRunning: () => false);
        Assert.Equal("BAD_RESPONSE", r.Items.Single(i => i.Name == "plugins").Code);
        Assert.False(r.AllOk);
        Assert.False(Directory.Exists(game.Full(UpdatePaths.PluginBackupDir)));
        Assert.False(File.Exists(Path.Combine(game.Path, "..", "outside.dll")));
    }

    [Fact]
    public void Manifest_RefusesMissingLauncherAndPackInstallOutsideAllowed()
    {
        // A complete file item with a version, reused for both the launcher and bepinex keys.
        string entry = $"{{\"version\":\"1\",\"file\":\"a.bin\",\"sha256\":\"{AnySha}\",\"size\":1}}";
        string Pack(string install) => "{\"launcher\":" + entry + ",\"packs\":[{\"name\":\"t\",\"version\":\"1\",\"files\":"
            + $"[{{\"file\":\"pc/pack/a\",\"sha256\":\"{AnySha}\",\"size\":1,\"install\":\"{install}\"}}]}}]}}";

        // bepinex without launcher is rejected.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse("{\"bepinex\":" + entry + "}"));
        // The first allowed pack path parses to one pack, while a plugin path used as a pack
        // install is rejected.
        Assert.Single(UpdateManifest.Parse(Pack(UpdatePaths.AllowedPackInstalls[0])).Packs);
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(Pack("BepInEx/plugins/Other.dll")));
    }

    [Fact]
    public async Task Download_ChecksSizeAndHash_FallsBackFromCdn_RefusesInsecure()
    {
        byte[] good = Bytes("payload");
        string sha = UpdateDownloader.Sha256OfBytes(good);
        using var server = TestServer.Files(new() { ["/dl/f.bin"] = good });
        using var http = UpdateDownloader.CreateHttpClient();
        string url = UpdatePaths.DlUrl(server.Base, "f.bin");

        // One byte more than the served payload gives SIZE_MISMATCH. The right size with the wrong
        // hash gives HASH_MISMATCH.
        var e = await Assert.ThrowsAsync<UpdateException>(() => UpdateDownloader.DownloadAsync(http, url, good.Length + 1, sha));
        Assert.Equal("SIZE_MISMATCH", e.Code);
        e = await Assert.ThrowsAsync<UpdateException>(() => UpdateDownloader.DownloadAsync(http, url, good.Length, AnySha));
        Assert.Equal("HASH_MISMATCH", e.Code);

        // /cdn/f.bin is not in the file map, so the server answers 404 there and the bytes must
        // come from the /dl/ address. The request log shows that the CDN was tried.
        Assert.Equal(good, await UpdateDownloader.DownloadWithCdnFallbackAsync(http, server.Base + "/cdn/", server.Base, "f.bin", good.Length, sha));
        Assert.Contains(server.Requests, r => r.StartsWith("GET /cdn/f.bin"));

        e = await Assert.ThrowsAsync<UpdateException>(() => UpdateDownloader.DownloadAsync(http, "http://127.0.0.2:9/dl/f.bin", good.Length, sha));
        Assert.Equal("INSECURE_URL", e.Code);
    }
}
