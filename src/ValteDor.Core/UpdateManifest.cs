/*
 * Turns a manifest JSON string into an UpdateManifest whose every value has already been checked,
 * or throws InvalidDataException. Parse deserializes into private wire records that mirror the
 * JSON, then converts each part through the To* helpers, which rely on the public Valid* checks
 * for paths, hashes, sizes and install targets. Only the launcher entry is required, and packs
 * must each be complete. The first bad value aborts the whole parse, so callers never get a
 * half-filled manifest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteDor;

/// <summary>
/// 원격 <see cref="UpdateManifest"/> — JSON을 읽어 검증된 도메인 객체로 바꾼다.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Never null after Parse, because the launcher entry is required.
    /// </summary>
    public ManifestEntry? Launcher { get; set; }
    public ManifestEntry? Bepinex { get; set; }
    public ManifestEntry? Plugin { get; set; }
    public ManifestServer? Server { get; set; }
    public string? CdnBase { get; set; }
    /// <summary>
    /// Starts empty and stays empty when the JSON has no packs; otherwise it holds packs in JSON
    /// order.
    /// </summary>
    public List<ManifestPack> Packs { get; set; } = new();
    public ManifestBlob? Plugins { get; set; }

    /// <summary>JSON 문자열 → 매니페스트. 잘못되면 <see cref="InvalidDataException"/></summary>
    public static UpdateManifest Parse(string json)
    {
        ManifestWire? d;
        try
        {
            // The JsonPropertyName attributes fix the names, and case-insensitive matching also
            // accepts differently cased keys such as "CdnBase".
            d = JsonSerializer.Deserialize<ManifestWire>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch (Exception e)
        {
            // Malformed JSON and type mismatches are wrapped, so callers only have to catch
            // InvalidDataException.
            throw new InvalidDataException("manifest를 읽지 못했습니다.", e);
        }
        // Deserialize returns null when the whole document is the JSON literal null.
        if (d is null) throw new InvalidDataException("manifest가 비었습니다.");

        // wire → 검증된 도메인 객체. 이상한 값은 여기서 막는다.
        var m = new UpdateManifest
        {
            Launcher = ToEntry("launcher", d.Launcher, true),
            Bepinex = ToEntry("bepinex", d.Bepinex, false),
            Plugin = ToEntry("plugin", d.Plugin, false),
            Server = ToServer(d.Server),
            CdnBase = ToCdnBase(d.CdnBase),
            Plugins = ToPlugins(d.ClientPlugins),
        };
        // Packs are optional, but each pack that is present must have a name, a version and at
        // least one file.
        if (d.Packs is not null)
            foreach (var p in d.Packs)
            {
                if (string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Version))
                    throw new InvalidDataException("팩 이름·버전이 비었습니다.");
                if (p.Files is null || p.Files.Count == 0)
                    throw new InvalidDataException($"팩 '{p.Name}'에 파일이 없습니다.");
                var files = new List<ManifestFile>();
                foreach (var f in p.Files)
                    files.Add(ToPackFile(p.Name, f));
                m.Packs.Add(new ManifestPack(p.Name, p.Version, files));
            }
        return m;
    }

    // 부품
    sealed record ManifestEntryWire(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size);

    internal sealed record ManifestFileWire(
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("install")] string Install);

    sealed record ManifestPackWire(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("files")] List<ManifestFileWire> Files);

    sealed record ManifestServerWire(
        [property: JsonPropertyName("address")] string Address,
        [property: JsonPropertyName("httpPort")] int HttpPort);

    sealed record ManifestBlobWire(
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size);

    /// <summary>
    /// The clientPlugins key maps to the Plugins property.
    /// </summary>
    sealed record ManifestWire(
        [property: JsonPropertyName("launcher")] ManifestEntryWire? Launcher,
        [property: JsonPropertyName("bepinex")] ManifestEntryWire? Bepinex,
        [property: JsonPropertyName("plugin")] ManifestEntryWire? Plugin,
        [property: JsonPropertyName("packs")] List<ManifestPackWire>? Packs,
        [property: JsonPropertyName("server")] ManifestServerWire? Server,
        [property: JsonPropertyName("cdnBase")] string? CdnBase,
        [property: JsonPropertyName("clientPlugins")] ManifestBlobWire? ClientPlugins);

    /// <summary>
    /// Uses what as a prefix in error messages, for example "launcher.file". A missing entry is an
    /// error only when required is true.
    /// </summary>
    static ManifestEntry? ToEntry(string what, ManifestEntryWire? w, bool required)
    {
        if (w is null)
        {
            if (required) throw new InvalidDataException($"manifest에 '{what}' 항목이 없습니다.");
            return null;
        }
        return new ManifestEntry(NonEmpty(what + ".version", w.Version),
            ValidDlPath(what + ".file", w.File), ValidSha256(what + ".sha256", w.Sha256),
            ValidSize(what + ".size", w.Size));
    }

    static ManifestServer? ToServer(ManifestServerWire? w)
    {
        if (w is null) return null;
        // Address is checked for blankness first and then trimmed, so " host " is stored as
        // "host".
        return new ManifestServer(NonEmpty("server.address", w.Address).Trim(),
            ValidPort("server.httpPort", w.HttpPort));
    }

    static int ValidPort(string what, int port)
    {
        // Ports 0 and anything above 65535 are rejected; the range is inclusive.
        if (port < 1 || port > 65535) throw new InvalidDataException($"{what} 포트가 이상합니다.");
        return port;
    }

    static string? ToCdnBase(string? v)
    {
        // A blank or missing cdnBase means no CDN base and yields null rather than an error.
        if (string.IsNullOrWhiteSpace(v)) return null;
        var s = v.Trim();
        Uri u;
        try { u = new Uri(s, UriKind.Absolute); }
        catch { throw new InvalidDataException("cdnBase 주소가 이상합니다: " + v); }
        // Only the scheme and authority part is handed to LoginClient.IsSecureBase, so the path
        // does not affect this check.
        if (!LoginClient.IsSecureBase(u.GetLeftPart(UriPartial.Authority)))
            throw new InvalidDataException("cdnBase 주소가 이상합니다: " + v);
        if (string.IsNullOrEmpty(u.Host)) throw new InvalidDataException("cdnBase 주소가 이상합니다: " + v);
        // Trailing slashes are collapsed to exactly one, so "base/files//" becomes "base/files/"
        // and relative paths can be appended directly.
        return s.TrimEnd('/') + "/";
    }

    static ManifestBlob? ToPlugins(ManifestBlobWire? w)
    {
        if (w is null) return null;
        return new ManifestBlob(ValidDlPath("clientPlugins.file", w.File), ValidSha256("clientPlugins.sha256", w.Sha256),
            ValidSize("clientPlugins.size", w.Size));
    }

    static ManifestFile ToPackFile(string pack, ManifestFileWire? f)
    {
        if (f is null) throw new InvalidDataException($"팩 '{pack}'에 빈 파일 항목이 있습니다.");
        return new ManifestFile(ValidDlPath($"팩 '{pack}' file", f.File, "pc/pack/"), ValidSha256($"팩 '{pack}' sha256", f.Sha256),
            ValidSize($"팩 '{pack}' size", f.Size), ValidInstallPath($"팩 '{pack}' install", f.Install));
    }

    static string NonEmpty(string what, string v)
    {
        if (string.IsNullOrWhiteSpace(v)) throw new InvalidDataException($"{what}이(가) 비었습니다.");
        return v;
    }

    /// 다운로드 경로 검증: '/'로 정규화한 뒤 빈 세그먼트·'..'·절대 경로·드라이브 문자 차단
    public static string ValidDlPath(string what, string rel, string? mustStart = null)
    {
        // 원격 경로는 항상 '/' — '\'는 거부하지 않고 여기서 한 번만 정규화
        if (string.IsNullOrWhiteSpace(rel)) throw new InvalidDataException($"{what}이(가) 비었습니다.");
        // Backslashes are normalized rather than rejected, so "pc\pack\a.bin" becomes
        // "pc/pack/a.bin".
        var r = rel.Replace('\\', '/');
        // The ".." test is a plain substring match, so a name such as "a..b" is rejected too. The
        // colon test blocks drive letters and URI schemes.
        if (r.StartsWith('/') || r.Contains(':') || r.Contains(".."))
            throw new InvalidDataException($"{what} 경로가 이상합니다: {rel}");
        // Empty segments catch "a//b" and a trailing "/". A lone "." segment is rejected as well.
        foreach (var seg in r.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == "..")
                throw new InvalidDataException($"{what} 경로가 이상합니다: {rel}");
        // The prefix is compared case-sensitively against the normalized path.
        if (mustStart is not null && !r.StartsWith(mustStart, StringComparison.Ordinal))
            throw new InvalidDataException($"{what}은(는) {mustStart} 아래만 됩니다: {rel}");
        return r;
    }

    public static string ValidSha256(string what, string sha)
    {
        // Only a hex SHA-256 of exactly 64 characters passes, and whitespace counts as a non-hex
        // character.
        if (string.IsNullOrWhiteSpace(sha) || sha.Length != 64)
            throw new InvalidDataException($"{what} 해시가 64자리가 아닙니다.");
        foreach (var c in sha)
            if (!Uri.IsHexDigit(c)) throw new InvalidDataException($"{what} 해시에 16진수 아닌 글자가 있습니다.");
        // Lowercasing lets callers compare hashes with plain string equality.
        return sha.ToLowerInvariant();
    }

    public static long ValidSize(string what, long size)
    {
        // The upper bound is 2 × 2^30 = 2,147,483,648 bytes and is inclusive. Zero-length files
        // are allowed.
        if (size is < 0 or > 2 * (1L << 30)) throw new InvalidDataException($"{what} 크기가 이상합니다.");
        return size;
    }

    public static string ValidInstallPath(string what, string install)
    {
        if (string.IsNullOrWhiteSpace(install)) throw new InvalidDataException($"{what}이(가) 비었습니다.");
        var i = install.Replace('\\', '/'); // 원격 — 항상 '/', 거부 말고 정규화
        foreach (var allowed in UpdatePaths.AllowedPackInstalls)
            if (i.Equals(allowed, StringComparison.OrdinalIgnoreCase)) return allowed; // 표준형으로 돌려준다
        throw new InvalidDataException($"{what}은(는) 허용되지 않은 설치 경로입니다: {install}");
    }
}
