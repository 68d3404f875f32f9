using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Remembers replay ids until their expiry so that each id can be reserved only once while it is
/// still valid. Ids are keyed by their hexadecimal text under ordinal comparison.
/// </summary>
internal sealed class RecceSecureReplayCache
{
    private const int Capacity = 64;
    private readonly object _sync = new();
    private readonly Dictionary<string, ulong> _entries = new(StringComparer.Ordinal);
    internal int Count { get { lock (_sync) return _entries.Count; } }
    internal bool TryReserve(ReadOnlySpan<byte> replayId, ulong expiresUnixSeconds, long nowUnixSeconds)
    {
        string key = Convert.ToHexString(replayId);
        lock (_sync)
        {
            // Entries whose expiry is before now are purged first, so expired ids stop counting
            // toward the capacity and may be reserved again. A negative clock is treated as zero
            // so the unsigned comparison does not wrap.
            foreach (string expired in _entries.Where(pair => pair.Value < unchecked((ulong)Math.Max(0, nowUnixSeconds))).Select(pair => pair.Key).ToList())
                _entries.Remove(expired);
            // A duplicate id is refused, and so is any new id once 64 unexpired entries are held;
            // the cache never evicts a live entry to make room.
            if (_entries.ContainsKey(key) || _entries.Count >= Capacity) return false;
            _entries[key] = expiresUnixSeconds;
            return true;
        }
    }
}

/// <summary>
/// Admits at most the given number of concurrent holders. TryEnter returns null when full, and each
/// returned lease must be disposed to free its slot.
/// </summary>
internal sealed class RecceBoundedClientGate
{
    private readonly int _limit;
    private int _active;
    internal RecceBoundedClientGate(int limit)
    {
        if (limit < 1) throw new ArgumentOutOfRangeException(nameof(limit));
        _limit = limit;
    }
    internal int Active => Volatile.Read(ref _active);
    internal IDisposable? TryEnter()
    {
        // Compare-and-swap loop: the count is raised only if no other thread changed it since it
        // was read, so concurrent callers can never push it past the limit.
        while (true)
        {
            int observed = Volatile.Read(ref _active);
            if (observed >= _limit) return null;
            if (Interlocked.CompareExchange(ref _active, observed + 1, observed) == observed)
                return new Lease(this);
        }
    }
    private sealed class Lease : IDisposable
    {
        private RecceBoundedClientGate? _owner;
        internal Lease(RecceBoundedClientGate owner) => _owner = owner;
        public void Dispose()
        {
            // Exchanging the owner to null makes Dispose idempotent, so a lease disposed twice
            // releases only one slot.
            RecceBoundedClientGate? owner = Interlocked.Exchange(ref _owner, null);
            if (owner != null) Interlocked.Decrement(ref owner._active);
        }
    }
}

/// <summary>
/// Single-holder gate: the first caller takes the slot and later callers get null until that lease
/// is disposed.
/// </summary>
internal sealed class RecceSecureUploadGate
{
    private int _active;
    internal bool IsActive => Volatile.Read(ref _active) != 0;
    internal IDisposable? TryEnter()
    {
        if (Interlocked.CompareExchange(ref _active, 1, 0) != 0) return null;
        return new Lease(this);
    }
    private sealed class Lease : IDisposable
    {
        private RecceSecureUploadGate? _owner;
        internal Lease(RecceSecureUploadGate owner) => _owner = owner;
        public void Dispose()
        {
            RecceSecureUploadGate? owner = Interlocked.Exchange(ref _owner, null);
            // Only the lease that won the exchange clears the flag, so a repeated Dispose cannot
            // release a gate now held by someone else.
            if (owner != null) Volatile.Write(ref owner._active, 0);
        }
    }
}
