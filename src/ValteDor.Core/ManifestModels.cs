using System.Collections.Generic;

namespace ValteDor;

/// <summary>매니페스트의 server 설정 항목.</summary>
public sealed record ManifestServer(string Address, int HttpPort);

/// <summary>common/core 의 개별 파일 항목.</summary>
public sealed record ManifestBlob(string File, string Sha256, long Size);

/// <summary>Mods 의 버전별 항목.</summary>
public sealed record ManifestEntry(string Version, string File, string Sha256, long Size);

/// <summary>Title 의 단일 파일 항목.</summary>
public sealed record ManifestFile(string File, string Sha256, long Size, string Install);

/// <summary>Title 팩(권장 프리셋).</summary>
public sealed record ManifestPack(string Name, string Version, List<ManifestFile> Files);
