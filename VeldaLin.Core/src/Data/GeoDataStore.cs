/*
 * Serves map region files by region coordinates through a shared LeasedByteCache, so repeated
 * requests for one region reuse a single byte array while it is leased and for a while after. The
 * loader built in the constructor resolves one of two candidate file names and reads the whole
 * file. WithRegions leases a set of regions, pins their arrays, passes raw addresses to a
 * callback, then unpins and releases everything. Dispose shuts the cache down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using VeldaLin.External;

namespace VeldaLin.Data
{
    public sealed class GeoDataStore : IDisposable
    {
        public const string FolderName = "Geodata";
        /// <summary>
        /// 128L &lt;&lt; 20 is 134,217,728 bytes, the 128 MiB of idle region data kept before the
        /// oldest idle regions are evicted.
        /// </summary>
        public const long DefaultMaximumIdleBytes = 128L << 20;

        private readonly LeasedByteCache cache;

        /// <summary>
        /// resolveFile maps a file name to a full path. regionLoaded, when given, receives the key
        /// and byte count only when a file is actually read from disk, never on cache hits.
        /// </summary>
        public GeoDataStore(
            Func<string, string> resolveFile,
            Action<string, long> regionLoaded = null)
        {
            if (resolveFile == null)
            {
                throw new ArgumentNullException("\x72\x65\x73\x6F\x6C\x76\x65\x46\x69\x6C\x65");
            }

            cache = new LeasedByteCache(
                key =>
                {
                    string path = resolveFile(key + "ral.xtresphtc");
                    // The second name is tried only when the first path does not exist. If neither
                    // exists, the loader returns null and the cache hands out an empty lease
                    // without caching anything, so a later request checks the disk again.
                    if (!File.Exists(path))
                    {
                        path = resolveFile(key + "\x2E\x62\x75\x67\x65\x72\x2E20\x30");
                    }

                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    byte[] bytes = File.ReadAllBytes(path);
                    regionLoaded?.Invoke(key, bytes.LongLength);
                    return bytes;
                },
                DefaultMaximumIdleBytes,
                TimeSpan.FromSeconds(30));
        }

        public LeasedByteCache.Lease Acquire(int regionX, int regionY)
        {
            // The key joins x and y with a fixed separator, and it is also the string the loader
            // passes to resolveFile.
            return cache.Acquire(regionX + "\x5F\x5F" + regionY);
        }


        /// <summary>
        /// Regions whose file is missing or empty are left out, so the array can be shorter than
        /// the set, and each buffer carries its own coordinates. The addresses stay pinned only
        /// while action runs and must not be kept after it returns.
        /// </summary>
        public T WithRegions<T>(
            GeoRegionSet regions,
            Func<GeoRegionBuffer[], T> action)
        {
            List<LeasedByteCache.Lease> leases = new List<LeasedByteCache.Lease>();
            List<GCHandle> handles = new List<GCHandle>();
            List<GeoRegionBuffer> buffers = new List<GeoRegionBuffer>();
            try
            {
                foreach (GeoRegionId region in regions.Regions)
                {
                    LeasedByteCache.Lease lease = Acquire(region.X, region.Y);
                    leases.Add(lease);
                    byte[] bytes = lease.Value;
                    if (bytes == null || bytes.Length == 0)
                    {
                        continue;
                    }

                    GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    handles.Add(handle);
                    buffers.Add(new GeoRegionBuffer(
                        handle.AddrOfPinnedObject(),
                        (uint)bytes.Length,
                        region.X,
                        region.Y));
                }

                return action(buffers.ToArray());
            }
            finally
            {
                // Runs even when acquiring, pinning or the callback throws. Handles are freed
                // first, and then the leases are released.
                foreach (GCHandle handle in handles)
                {
                    handle.Free();
                }

                foreach (LeasedByteCache.Lease lease in leases)
                {
                    lease.Dispose();
                }
            }
        }

        public LeasedByteCacheSnapshot GetSnapshot()
        {
            return cache.GetSnapshot();
        }

        public void Dispose()
        {
            cache.Dispose();
        }
    }
}
