/*
 * Exercises LeasedByteCache and the GeoDataStore built on it. Leases on one key share one byte
 * array, idle entries leave when over the byte budget or past their lifetime, and concurrent
 * misses on one key run the loader only once. The first test drives time through an injected
 * millisecond clock, so eviction is checked without sleeping. The store test writes two region
 * files into a temp folder and checks that they are served by name and stay leased only while the
 * WithRegions callback runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VeldaLin.Data;
using VeldaLin.External;
using Xunit;

namespace VeldaLin.Tests.Core
{
    public class LeasedByteCacheTests
    {
        [Fact]
        public void LeasesShareOneArrayAndIdleEntriesAreEvictedByBudgetAndLifetime()
        {
            long now = 0;
            int loads = 0;
            // The loader returns 10 bytes per key character, the budget is 25 bytes and the
            // lifetime 30 s; the last argument is the clock in milliseconds.
            using var cache = new LeasedByteCache(k => { loads++; return new byte[k.Length * 10]; }, 25, TimeSpan.FromSeconds(30), () => now);
            // Keys compare without case, so "A" is a hit on the entry "a" loaded.
            using (var a = cache.Acquire("a"))
            using (var b = cache.Acquire("A"))
                Assert.Same(a.Value, b.Value);
            cache.Acquire("bb").Dispose();      // 30 idle bytes over a budget of 25: the older "a" goes
            var s = cache.GetSnapshot();
            // After the eviction only "bb" is left, idle with 20 bytes; the hit is "A" and the
            // eviction is "a".
            Assert.Equal((1, 20L, 1L, 1L), (s.Entries, s.IdleBytes, s.Hits, s.Evictions));

            now += 30000;                       // "bb" has been idle for the whole lifetime
            cache.Trim();
            s = cache.GetSnapshot();
            // At exactly the lifetime Trim drops "bb"; loads stays 2 because nothing was reloaded.
            Assert.Equal((0, 2L, 2), (s.Entries, s.Evictions, loads));
        }

        [Fact]
        public async Task ConcurrentMissesOfOneKeyLoadItOnce()
        {
            using var gate = new ManualResetEventSlim();
            int loads = 0;
            // Every load blocks on the gate, so the four acquirers are in flight at the same time.
            using var cache = new LeasedByteCache(k => { Interlocked.Increment(ref loads); gate.Wait(); return new byte[4]; }, 1024, TimeSpan.FromSeconds(30));
            var tasks = Enumerable.Range(0, 4)
                .Select(_ => Task.Factory.StartNew(() => cache.Acquire("k"), TaskCreationOptions.LongRunning)).ToArray();
            // Waiting for four misses before opening the gate shows all four callers reached the
            // cache while the single load was pending.
            Assert.True(SpinWait.SpinUntil(() => cache.GetSnapshot().Misses == 4, 5000));
            gate.Set();
            var leases = await Task.WhenAll(tasks);
            Assert.Equal(1, loads);
            Assert.All(leases, l => Assert.Same(leases[0].Value, l.Value));
        }

        [Fact]
        public void GeoDataStoreServesRegionFilesAndPinsThemForTheCallback()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // The two names the store looks for, as its literals produce them.
                File.WriteAllBytes(Path.Combine(dir, "20__18" + "ral.xtresphtc"), new byte[] { 1, 2, 3 });
                File.WriteAllBytes(Path.Combine(dir, "21__18" + "\x2E\x62\x75\x67\x65\x72\x2E20\x30"), new byte[] { 4, 5 });
                var loaded = new List<string>();
                // The first delegate turns a file name into its path in the temp folder; the
                // second records each load's key and byte size.
                using var store = new GeoDataStore(name => Path.Combine(dir, name), (key, size) => loaded.Add(key + ":" + size));
                using (var lease = store.Acquire(20, 18))
                    Assert.Equal(new byte[] { 1, 2, 3 }, lease.Value);

                // Region 9,9 has no file, so the callback gets only the two that exist, in the
                // order given.
                var regions = new GeoRegionSet(new[] { new GeoRegionId(20, 18), new GeoRegionId(21, 18), new GeoRegionId(9, 9) });
                var seen = store.WithRegions(regions, buffers => buffers.Select(b =>
                {
                    var bytes = new byte[b.Length];
                    Marshal.Copy(b.Data, bytes, 0, bytes.Length);
                    return b.X + "," + b.Y + ":" + string.Join("", bytes);
                }).ToArray());

                Assert.Equal(new[] { "20,18:123", "21,18:45" }, seen);
                Assert.Equal(new[] { "20__18:3", "21__18:2" }, loaded);
                // After WithRegions returns, no entry is still leased.
                Assert.Equal(0, store.GetSnapshot().ActiveEntries);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
