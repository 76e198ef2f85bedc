using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteDor;

/// <summary>
/// PC 플러그인 목록(manifest 의 clientPlugins) — {"files":[{file, sha256, size, install}]} 를 검증된 파일 목록으로 바꾼다.
/// </summary>
public sealed class PluginManifest
{
    public List<ManifestFile> Files { get; } = new();

    /// <summary>JSON 문자열 → 플러그인 목록. 잘못되면 <see cref="InvalidDataException"/>. 빈 목록은 설치할 것 없음.</summary>
    public static PluginManifest Parse(string json)
    {
        PluginManifestWire? d;
        try
        {
            // Property names match case-insensitively, so "Files" and "files" both read.
            d = JsonSerializer.Deserialize<PluginManifestWire>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch (Exception e)
        {
            // Any deserializer error becomes InvalidDataException, which GameUpdater reports as
            // BAD_RESPONSE.
            throw new InvalidDataException("플러그인 목록을 읽지 못했습니다.", e);
        }
        // A JSON null or a missing files array is rejected, while an empty array gives an empty
        // list.
        if (d?.Files is null) throw new InvalidDataException("플러그인 목록에 files 가 없습니다.");

        var m = new PluginManifest();
        foreach (var f in d.Files)
        {
            if (f is null) throw new InvalidDataException("플러그인 목록에 빈 파일 항목이 있습니다.");
            // Each field goes through the same validators as the main manifest, and the first bad
            // field rejects the whole list.
            m.Files.Add(new ManifestFile(UpdateManifest.ValidDlPath("플러그인 file", f.File),
                UpdateManifest.ValidSha256("플러그인 sha256", f.Sha256), UpdateManifest.ValidSize("플러그인 size", f.Size),
                UpdateManifest.ValidDlPath("플러그인 install", f.Install)));
        }
        return m;
    }

    sealed record PluginManifestWire(
        [property: JsonPropertyName("files")] List<UpdateManifest.ManifestFileWire?>? Files);
}
