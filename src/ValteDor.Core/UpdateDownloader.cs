/*
 * Fetches update manifests and files over secure URLs only, capping how many bytes are read and
 * checking each file's exact size and SHA-256 hash. Every public fetch goes through GetBytesAsync,
 * which rejects insecure URLs, redirects and non-success statuses, streams the body in 64 KiB
 * chunks under a byte limit, and wraps transport failures as UpdateException("NETWORK").
 * GetStringAsync decodes those bytes as UTF-8, and GetManifestAsync parses the result.
 * DownloadAsync adds the size and hash checks, and DownloadWithCdnFallbackAsync runs it against
 * the CDN first and then against the server.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValteDor;

/// <summary>내려받기와 확인(번호·해시) 모음.</summary>
public static class UpdateDownloader
{
    public static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    private const long ManifestMaxBytes = 1 << 20;        // 1MB
    private const long FileSlackBytes = 1 << 20;          // 파일 상한 여유 1MB

    /// <summary>파일용 — 큰 파일을 끊지 않게 넉넉히(30분).</summary>
    public static HttpClient CreateHttpClient() => LoginClient.CreateHttpClient(TimeSpan.FromMinutes(30));

    /// <summary>목록용 — 짧게 끊는다.</summary>
    public static HttpClient CreateManifestHttpClient() => LoginClient.CreateHttpClient(ManifestTimeout);

    public static bool IsSecureUrl(string url)
    {
        // 스킴+호스트+포트까지만 검사한다.
        try
        {
            // Relative or malformed strings make the Uri constructor throw, and the catch turns
            // that into false.
            var u = new Uri(url, UriKind.Absolute);
            return LoginClient.IsSecureBase(u.GetLeftPart(UriPartial.Authority));
        }
        catch { return false; }
    }

    /// <summary>목록을 받아 읽는다(크기 제한). 모양이 이상하면 UpdateException("BAD_RESPONSE").</summary>
    public static async Task<UpdateManifest> GetManifestAsync(
        HttpClient http, string manifestUrl, CancellationToken ct = default)
    {
        string json = await GetStringAsync(http, manifestUrl, ManifestMaxBytes, ct);
        try { return UpdateManifest.Parse(json); }
        catch (InvalidDataException e)
        {
            throw new UpdateException("BAD_RESPONSE", "manifest 모양이 이상합니다: " + e.Message, e);
        }
    }

    public static async Task<string> GetStringAsync(
        HttpClient http, string url, long maxBytes, CancellationToken ct = default)
    {
        var bytes = await GetBytesAsync(http, url, maxBytes, ct);
        try { return Encoding.UTF8.GetString(bytes); }
        catch (Exception e) { throw new UpdateException("BAD_RESPONSE", "응답 글자가 이상합니다.", e); }
    }

    /// <summary>CDN 먼저, 실패(네트워크·HTTP 오류)면 서버로. 취소는 그대로.</summary>
    public static async Task<byte[]> DownloadWithCdnFallbackAsync(
        HttpClient http, string? cdnBase, string serverBase, string rel,
        long expectedSize, string expectedSha256, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cdnBase))
            return await DownloadAsync(http, UpdatePaths.DlUrl(serverBase, rel), expectedSize, expectedSha256, ct);
        try
        {
            return await DownloadAsync(http, UpdatePaths.CdnUrl(cdnBase, rel), expectedSize, expectedSha256, ct);
        }
        catch (UpdateException) when (!ct.IsCancellationRequested)
        {
            return await DownloadAsync(http, UpdatePaths.DlUrl(serverBase, rel), expectedSize, expectedSha256, ct);
        }
    }

    /// <summary>내려받고 크기·해시까지 맞춘다. 틀리면 UpdateException(코드 SIZE_MISMATCH / HASH_MISMATCH).</summary>
    public static async Task<byte[]> DownloadAsync(
        HttpClient http, string url, long expectedSize, string expectedSha256, CancellationToken ct = default)
    {
        // The cap stops an oversized body early, and the exact check follows. For expectedSize
        // 5,000,000 the cap is 6,048,576, so a 5,000,001-byte body is read in full and then fails
        // with SIZE_MISMATCH.
        var bytes = await GetBytesAsync(http, url, expectedSize + FileSlackBytes, ct);
        if (bytes.Length != expectedSize)
            throw new UpdateException("SIZE_MISMATCH", $"크기가 다릅니다(기대 {expectedSize}, 실제 {bytes.Length}).");
        if (!Sha256OfBytes(bytes).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("HASH_MISMATCH", "해시가 다릅니다.");
        return bytes;
    }

    // 네트워크 쪽 예외는 UpdateException("NETWORK")으로 감싼다.
    private static async Task<byte[]> GetBytesAsync(
        HttpClient http, string url, long maxBytes, CancellationToken ct)
    {
        if (!IsSecureUrl(url))
            throw new UpdateException("INSECURE_URL", "https가 아닌 업데이트 주소라 받지 않았습니다.");

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed below
            // instead of being buffered by HttpClient.
            resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException("NETWORK", "서버에 연결하지 못했습니다.", e);
        }
        catch (TaskCanceledException e)
        {
            // This catch also covers cancellation through ct, which is reported as NETWORK.
            throw new UpdateException("NETWORK", "서버 응답이 늦어 멈췄습니다.", e);
        }

        int code = (int)resp.StatusCode;
        // A 3xx that reaches this point gets its own message before the general status check.
        if (code is >= 300 and < 400)      // 리디렉트는 따라가지 않는다
            throw new UpdateException("BAD_RESPONSE", "리디렉트는 따라가지 않습니다.");
        if (!resp.IsSuccessStatusCode)
            throw new UpdateException("BAD_RESPONSE", $"서버가 {code}라고 답했습니다.");

        try
        {
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var buf = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int n;
            while ((n = await stream.ReadAsync(chunk, ct)) > 0)
            {
                buf.Write(chunk, 0, n);
                // The check runs after each write, so the buffer can pass maxBytes by up to one
                // chunk before the throw.
                if (buf.Length > maxBytes)   // 읽는 동안 크기를 끝까지 제한한다
                    throw new UpdateException("SIZE_MISMATCH", "응답이 너무 큽니다.");
            }
            return buf.ToArray();
        }
        catch (UpdateException) { throw; }   // 위의 SIZE_MISMATCH를 NETWORK로 덮지 않기
        catch (Exception e)
        {
            throw new UpdateException("NETWORK", "받다가 끊겼습니다.", e);
        }
    }

    public static string Sha256OfBytes(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Returns 64 lowercase hex characters. DownloadAsync still compares ignoring case.
        return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
    }

    public static string Sha256OfFile(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // Hashes the file as a stream, without loading it all into memory.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
}
