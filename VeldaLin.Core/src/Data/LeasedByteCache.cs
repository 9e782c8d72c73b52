/*
 * Keeps loaded byte arrays by case-insensitive key and hands them out as leases. While any lease
 * on a key is open, its array stays cached; when the last lease is disposed, the entry joins an
 * idle list ordered by release time. Idle entries are evicted oldest first when idle bytes exceed
 * the budget or an entry has been idle for the full lifetime. That check runs on every Acquire,
 * Release and Trim, and on a timer that runs only while something is idle. Concurrent misses for
 * one key share a single Lazy load, and all lists and counters change only under sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace VeldaLin.Data
{
    public sealed class LeasedByteCache : IDisposable
    {
        /// <summary>
        /// Keeps its entry counted as in use until disposed. Dispose swaps both fields to null
        /// atomically, so disposing twice or from two threads releases only once, and Value reads
        /// null afterwards.
        /// </summary>
        public sealed class Lease : IDisposable
        {
            /// <summary>
            /// Has no owner, so Value is null and Dispose does nothing. Acquire returns it for a
            /// blank key, a null or empty load, and after the cache is disposed.
            /// </summary>
            public static readonly Lease Empty = new Lease(null, null);
            private LeasedByteCache cache;
            private Entry entry;

            internal Lease(LeasedByteCache cache, Entry entry)
            {
                this.cache = cache;
                this.entry = entry;
            }

            public byte[] Value
            {
                get { return Volatile.Read(ref entry)?.Value; }
            }

            public void Dispose()
            {
                LeasedByteCache owner = Interlocked.Exchange(ref cache, null);
                owner?.Release(Interlocked.Exchange(ref entry, null));
            }
        }

        /// <summary>
        /// References counts open leases. IdleNode is non-null exactly while the entry sits on the
        /// idle list. IdleSince is the clock time of its last release.
        /// </summary>
        internal sealed class Entry
        {
            internal string Key;
            internal byte[] Value;
            internal int References;
            internal long IdleSince;
            internal LinkedListNode<Entry> IdleNode;
        }

        /// <summary>
        /// Activations counts callers waiting on or using this load, so the record is dropped only
        /// after the last of them finishes.
        /// </summary>
        private sealed class LoadingEntry
        {
            internal Lazy<byte[]> Lazy;
            internal int Activations;
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LoadingEntry> loading =
            new Dictionary<string, LoadingEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<Entry> idle = new LinkedList<Entry>();
        private readonly Func<string, byte[]> loader;
        private readonly Func<long> clockMilliseconds;
        private readonly long maximumIdleBytes;
        private readonly long idleLifetimeMilliseconds;
        private readonly Timer cleanupTimer;
        /// <summary>
        /// Tracks whether the timer is running, so Release starts it only once and CleanupExpired
        /// stops it when the idle list empties.
        /// </summary>
        private bool cleanupScheduled;
        private bool disposed;
        private long idleBytes;
        private long activeBytes;
        private long hits;
        private long misses;
        private long loads;
        private long loadedBytes;
        private long evictions;
        private long failures;

        public LeasedByteCache(
            Func<string, byte[]> loader,
            long maximumIdleBytes,
            TimeSpan idleLifetime,
            Func<long> clockMilliseconds = null)
        {
            if (loader == null)
            {
                throw new ArgumentNullException("\x6C\x6F\x61\x64\x65\x72");
            }

            if (maximumIdleBytes < 0)
            {
                throw new ArgumentOutOfRangeException("\x6D\x61\x78\x69\x6D\x75\x6D\x49\x64\x6C\x65\x42\x79\x74\x65\x73");
            }

            if (idleLifetime <= TimeSpan.Zero || idleLifetime.TotalMilliseconds > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException("\x69\x64\x6C\x65\x4C\x69\x66\x65\x74\x69\x6D\x65");
            }

            this.loader = loader;
            this.maximumIdleBytes = maximumIdleBytes;
            // A sub-millisecond lifetime rounds up to 1 ms. The earlier check keeps the value
            // within int range for the timer period.
            idleLifetimeMilliseconds = Math.Max(1L, (long)idleLifetime.TotalMilliseconds);
            this.clockMilliseconds = clockMilliseconds ?? MonotonicMilliseconds;
            cleanupTimer = new Timer(Cleanup, null, Timeout.Infinite, Timeout.Infinite);
        }

        public Lease Acquire(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Lease.Empty;
            }

            LoadingEntry pending;
            lock (sync)
            {
                if (disposed)
                {
                    return Lease.Empty;
                }

                // Expired idle entries are dropped before the lookup, so a key that has outlived
                // its lifetime is loaded again rather than counted as a hit.
                CleanupExpired(clockMilliseconds());
                Entry cached;
                if (entries.TryGetValue(key, out cached))
                {
                    ++hits;
                    return Activate(cached);
                }

                ++misses;
                // A thread that misses a key while a load for it is pending joins the existing
                // Lazy instead of starting a second read.
                if (!loading.TryGetValue(key, out pending))
                {
                    pending = new LoadingEntry
                    {
                        Lazy = new Lazy<byte[]>(
                            () => Load(key),
                            LazyThreadSafetyMode.ExecutionAndPublication)
                    };
                    loading.Add(key, pending);
                }

                ++pending.Activations;
            }

            try
            {
                // Runs outside the lock, so a slow loader does not block other keys. With
                // ExecutionAndPublication only one thread runs Load and the others wait for its
                // result. A thrown exception is cached by the Lazy and rethrown to every waiter.
                byte[] bytes = pending.Lazy.Value;
                // Null or empty results are never stored in entries.
                if (bytes == null || bytes.Length == 0)
                {
                    return Lease.Empty;
                }

                lock (sync)
                {
                    if (disposed)
                    {
                        return Lease.Empty;
                    }

                    Entry entry;
                    // Another waiter on the same load may already have added the entry. In that
                    // case it is reused, so every lease shares one Entry.
                    if (!entries.TryGetValue(key, out entry))
                    {
                        entry = new Entry { Key = key, Value = bytes };
                        entries.Add(key, entry);
                    }

                    return Activate(entry);
                }
            }
            finally
            {
                // Runs on success, on an empty result and on exceptions alike. When the count
                // reaches zero the loading record is removed, so a failed or empty load is retried
                // by the next Acquire.
                lock (sync)
                {
                    if (--pending.Activations == 0)
                    {
                        loading.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Counts loads, loaded bytes and failures under the lock, then rethrows so the exception
        /// reaches Acquire's callers.
        /// </summary>
        private byte[] Load(string key)
        {
            try
            {
                byte[] bytes = loader(key);
                lock (sync)
                {
                    ++loads;
                    loadedBytes += bytes != null ? bytes.Length : 0L;
                }

                return bytes;
            }
            catch
            {
                lock (sync)
                {
                    ++failures;
                }

                throw;
            }
        }

        /// <summary>
        /// Must be called while holding sync. Only the 0-to-1 reference transition moves the entry
        /// off the idle list and shifts its bytes from idle to active; later leases just raise the
        /// count.
        /// </summary>
        private Lease Activate(Entry entry)
        {
            if (entry.References++ == 0)
            {
                if (entry.IdleNode != null)
                {
                    idle.Remove(entry.IdleNode);
                    entry.IdleNode = null;
                    idleBytes -= entry.Value.Length;
                }

                activeBytes += entry.Value.Length;
            }

            return new Lease(this, entry);
        }

        /// <summary>
        /// The last release appends the entry to the tail of the idle list, so the head is always
        /// the longest idle entry. After dispose, the active byte count is still lowered but the
        /// entry is not queued again.
        /// </summary>
        private void Release(Entry entry)
        {
            lock (sync)
            {
                if (entry == null || --entry.References != 0)
                {
                    return;
                }

                activeBytes -= entry.Value.Length;
                if (disposed)
                {
                    return;
                }

                entry.IdleSince = clockMilliseconds();
                entry.IdleNode = idle.AddLast(entry);
                idleBytes += entry.Value.Length;
                CleanupExpired(entry.IdleSince);
                if (idle.Count > 0 && !cleanupScheduled)
                {
                    // The timer period is capped at 5000 ms: a 30 s lifetime gives a 5000 ms
                    // period, and a 2 s lifetime gives 2000 ms.
                    int delay = (int)Math.Min(5000L, idleLifetimeMilliseconds);
                    cleanupTimer.Change(delay, delay);
                    cleanupScheduled = true;
                }
            }
        }

        public void Trim()
        {
            lock (sync)
            {
                if (!disposed)
                {
                    CleanupExpired(clockMilliseconds());
                }
            }
        }

        /// <summary>
        /// Must be called while holding sync. Because the list is in release order, the loop stops
        /// at the first entry that is neither expired nor needed to get back under budget. For
        /// example, 130 MiB idle against a 128 MiB budget evicts the oldest entries until at most
        /// 128 MiB remain. A budget of 0 evicts every idle entry at once.
        /// </summary>
        private void CleanupExpired(long now)
        {
            while (idle.First != null
                   && (idleBytes > maximumIdleBytes
                       || now - idle.First.Value.IdleSince >= idleLifetimeMilliseconds))
            {
                Entry entry = idle.First.Value;
                idle.RemoveFirst();
                entry.IdleNode = null;
                idleBytes -= entry.Value.Length;
                entries.Remove(entry.Key);
                ++evictions;
            }

            if (idle.Count == 0 && cleanupScheduled)
            {
                cleanupTimer.Change(Timeout.Infinite, Timeout.Infinite);
                cleanupScheduled = false;
            }
        }

        public LeasedByteCacheSnapshot GetSnapshot()
        {
            lock (sync)
            {
                // ActiveEntries is derived by counting the entries that are not on the idle list.
                return new LeasedByteCacheSnapshot
                {
                    Entries = entries.Count,
                    ActiveEntries = entries.Count - idle.Count,
                    ActiveBytes = activeBytes,
                    IdleBytes = idleBytes,
                    MaximumIdleBytes = maximumIdleBytes,
                    LoadingKeys = loading.Count,
                    Hits = hits,
                    Misses = misses,
                    Loads = loads,
                    LoadedBytes = loadedBytes,
                    Evictions = evictions,
                    Failures = failures
                };
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                // Outstanding leases keep their arrays. activeBytes is left as is, so those leases
                // lower it as they are released.
                disposed = true;
                cleanupTimer.Dispose();
                idle.Clear();
                entries.Clear();
                idleBytes = 0;
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread. Trim takes the lock itself.
        /// </summary>
        private void Cleanup(object state)
        {
            Trim();
        }

        private static long MonotonicMilliseconds()
        {
            // Converts ticks to milliseconds. At a frequency of 10,000,000 ticks per second, each
            // tick adds 0.0001 ms.
            return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }
    }
}
