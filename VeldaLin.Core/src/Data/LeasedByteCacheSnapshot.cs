/*
 * Holds one consistent copy of the cache counters, taken under the cache lock by GetSnapshot. The
 * setters are internal, so callers can only read the values.
 */
namespace VeldaLin.Data
{
    public sealed class LeasedByteCacheSnapshot
    {
        /// <summary>
        /// Counts both leased and idle entries.
        /// </summary>
        public int Entries { get; internal set; }
        public int ActiveEntries { get; internal set; }
        public int LoadingKeys { get; internal set; }
        public long ActiveBytes { get; internal set; }
        public long IdleBytes { get; internal set; }
        public long MaximumIdleBytes { get; internal set; }
        public long Hits { get; internal set; }
        public long Misses { get; internal set; }
        public long Loads { get; internal set; }
        public long LoadedBytes { get; internal set; }
        public long Evictions { get; internal set; }
        public long Failures { get; internal set; }
    }
}
