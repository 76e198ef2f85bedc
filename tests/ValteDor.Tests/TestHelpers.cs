/*
 * Test fixtures: an HTTP server on a free loopback port that logs each request and answers through
 * a handler, and a temporary game folder with helpers to write, read and describe files. Both are
 * IDisposable, so tests hold them with using to close the listener and delete the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValteDor.Tests;

/// <summary>127.0.0.1 의 임시 포트에서 도는 HTTP 리스너. 요청마다 handler 가 (상태 코드, 본문)을 정한다.</summary>
sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Base { get; }
    public List<string> Requests { get; } = new();

    public TestServer(Func<HttpListenerRequest, string, (int Status, byte[] Body)> handler)
    {
        // Port 0 lets the system pick a free port. The probe is then stopped so that HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Base + "/");
        _listener.Start();
        // Background accept loop that serves one request at a time. GetContextAsync throws once
        // the listener is closed, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                // The body is read before the handler runs, so it can be both logged and passed
                // in. The lock guards Requests, which tests read from their own thread.
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath + " " + body);
                var (status, bytes) = handler(ctx.Request, body);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>경로 → 파일 내용. 없는 경로는 404.</summary>
    public static TestServer Files(Dictionary<string, byte[]> files) =>
        new((req, _) => files.TryGetValue(req.Url!.AbsolutePath, out var b) ? (200, b) : (404, Array.Empty<byte>()));

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, so the loop returns.
    /// </summary>
    public void Dispose() => _listener.Close();
}

/// <summary>임시 게임 폴더(Durango.exe 하나). 끝나면 지운다.</summary>
sealed class GameFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh temp directory with the test prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("ixmeto-test-").FullName;

    /// <summary>
    /// By default the folder holds only the game executable. withBepInEx also writes the marker
    /// file.
    /// </summary>
    public GameFolder(bool withExe = true, bool withBepInEx = false)
    {
        if (withExe) Write("Durango.exe", "game");
        if (withBepInEx) Write(UpdatePaths.BepInExMarker, "bepinex core");
    }

    public string Full(string rel) => System.IO.Path.Combine(Path, rel);

    public void Write(string rel, string text)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Full(rel))!);
        File.WriteAllText(Full(rel), text);
    }

    public string Read(string rel) => File.ReadAllText(Full(rel));

    /// <summary>
    /// A recursive delete removes everything the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);

    /// <summary>내용으로 만든 manifest 파일 항목과 그 바이트.</summary>
    public static (ManifestFile File, byte[] Bytes) Item(string install, string text)
    {
        // The sha256 and size come from the text's UTF-8 bytes, so they always match. Every item
        // shares the same file path, and only install differs.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return (new ManifestFile("pc/pack/x", UpdateDownloader.Sha256OfBytes(bytes), bytes.Length, install), bytes);
    }
}
