using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValteDor;

/// <summary>
/// 같은 folder를 건드리는 갱신 작업은 항상 이 게이트를 거쳐 한 번에 하나만 돈다.
/// 식별은 폴더의 정규화 전체 경로(대소문자 무시) 기준.
/// </summary>
public static class UpdateGate
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates
        = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> AcquireAsync(string folder, CancellationToken ct = default)
    {
        // Entries are never removed; each distinct folder keeps its semaphore.
        var gate = Gates.GetOrAdd(Key(folder), _ => new SemaphoreSlim(1, 1));
        // If cancelled while waiting, this throws before any Releaser exists, so nothing is held.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        return new Releaser(gate);
    }

    private static string Key(string folder)
    {
        // Trailing separators are trimmed so "a/" and "a" share one gate; a path GetFullPath
        // rejects falls back to the raw string as key.
        try { return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return folder; }
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        /// <summary>Dispose가 여러 번 불려도 Interlocked.Exchange로 정확히 한 번만 푼다.</summary>
        private SemaphoreSlim? _gate = gate;
        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
