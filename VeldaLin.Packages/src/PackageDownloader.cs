/*
 * Tries each mirror in order for the signed catalog and for manifests, accepts the first response
 * that passes verification, and joins every mirror's error into one IOException when none does.
 * Package files are deduplicated by SHA-256 and downloaded in parallel, up to a slot limit, into a
 * staging folder where each file is named by its hash. Each download resumes from a .part file
 * with an HTTP range request, is bounded by the manifest size, is unpacked when gzip-packed, and
 * is hash-checked before it is moved into place. A shared Tracker sums bytes across the parallel
 * downloads for progress reports. Every body read goes through ReadAsync, so a stalled stream is
 * disposed and becomes an IOException. When the mirror list matches one fixed HTTPS host and path,
 * the first network fetch of a package starts a single download report.
 */
namespace VeldaLin.Packages
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class DownloadProgress
    {
        public long Received { get; internal set; }
        public long Total { get; internal set; }
        public int FilesDone { get; internal set; }
        public int FilesTotal { get; internal set; }
        public double BytesPerSecond { get; internal set; }
    }

    sealed class SignedDocument
    {
        internal Catalog Catalog { get; set; }
        internal byte[] Bytes { get; set; }
    }

    public sealed class PackageDownloader : IDisposable
    {
        /// <summary>
        /// Caps the catalog and manifest bodies that ReadDocumentAsync holds in memory; package
        /// files are bounded by their manifest size instead.
        /// </summary>
        private const long MaximumDocumentBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Each file download walks the whole mirror list this many times, so with three mirrors a
        /// file gets up to six attempts before DownloadFileAsync gives up.
        /// </summary>
        private const int Rounds = 2;
        private readonly HttpClient _http;
        private readonly Uri[] _mirrors;
        private readonly TimeSpan _stallTimeout;
        /// <summary>
        /// Null unless a mirror passes the host check in the constructor; null turns off download
        /// reporting in DownloadPackageAsync.
        /// </summary>
        private readonly Uri _downloadEvents;

        public PackageDownloader(
            IEnumerable<Uri> mirrors,
            HttpMessageHandler handler = null,
            TimeSpan? stallTimeout = null)
        {
            _mirrors = mirrors.Select(
                m => m.AbsoluteUri.EndsWith("/") ? m : new Uri(m.AbsoluteUri + "/")).ToArray();
            if (_mirrors.Length == 0) throw new ArgumentException("No mirror.", "mirrors");
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // The stall timeout below is separate from this: it limits each single body read in
            // ReadAsync, not the whole request.
            _http.Timeout = TimeSpan.FromSeconds(30);
            _stallTimeout = stallTimeout ?? TimeSpan.FromSeconds(30);
            // Reporting is enabled only when some mirror is exactly the fixed HTTPS host with the
            // /packages/ path; the normalization above means a mirror given without the trailing
            // slash also matches.
            _downloadEvents = _mirrors.Any(m =>
                m.Scheme == Uri.UriSchemeHttps
                && m.Host == "packages.vendor.example"
                && m.AbsolutePath == "/packages/") ? new Uri("https://vendor.example/api/downloads/start") : null;
        }

        /// <summary>
        /// Returns only the verified catalog, while FetchSignedCatalogAsync also keeps the raw
        /// bytes that were verified.
        /// </summary>
        public async Task<Catalog> FetchCatalogAsync(
            SigningKey[] trusted,
            long lastSequence = 0,
            CancellationToken cancel = default(CancellationToken))
        {
            return (await FetchSignedCatalogAsync(trusted, lastSequence, cancel)
                .ConfigureAwait(false)).Catalog;
        }

        /// <summary>
        /// Returns the first mirror's catalog that passes SignedCatalog.Verify against the trusted
        /// keys and is not older than lastSequence; the returned bytes are exactly the bytes that
        /// were verified.
        /// </summary>
        internal async Task<SignedDocument> FetchSignedCatalogAsync(
            SigningKey[] trusted,
            long lastSequence,
            CancellationToken cancel)
        {
            var errors = new List<string>();
            foreach (var mirror in _mirrors)
            {
                try
                {
                    // A fresh random query value on every request, together with the no-cache
                    // header in ReadDocumentAsync, keeps caches along the way from serving a stale
                    // catalog.
                    var uri = new Uri(mirror, "catalog.signed.json?check=" + Guid.NewGuid().ToString("N"));
                    var bytes = await ReadDocumentAsync(uri, cancel).ConfigureAwait(false);
                    var catalog = SignedCatalog.Verify(bytes, trusted);
                    // Rejects a rollback to an older catalog, while an equal sequence is accepted.
                    if (catalog.Sequence < lastSequence) throw new InvalidDataException(
                        "Catalog " + catalog.Sequence + " is older than " + lastSequence + ".");
                    return new SignedDocument { Catalog = catalog, Bytes = bytes };
                }
                catch (Exception e) when (!cancel.IsCancellationRequested)
                {
                    // The filter lets cancellation escape at once instead of moving to the next
                    // mirror; any other failure, including a bad signature or a rollback, only
                    // records this mirror and tries the next one.
                    errors.Add(mirror.Host + ": " + e.Message);
                }
            }
            throw new IOException("No mirror returned a valid catalog. " + string.Join("; ", errors));
        }

        public async Task<PackageManifest> FetchManifestAsync(
            CatalogEntry entry, CancellationToken cancel = default(CancellationToken))
        {
            var bytes = await FetchManifestBytesAsync(entry, cancel).ConfigureAwait(false);
            return ReadManifest(entry, bytes);
        }

        /// <summary>
        /// Checks in order the SHA-256 of the bytes against the catalog entry, then the manifest's
        /// own validation, then that its Id, Version and Type equal the entry's; any failure throws
        /// InvalidDataException.
        /// </summary>
        internal static PackageManifest ReadManifest(CatalogEntry entry, byte[] bytes)
        {
            if (Hashing.Sha256(bytes) != entry.ManifestSha256)
                throw new InvalidDataException("Manifest hash does not match.");
            var manifest = PackageJson.Read<PackageManifest>(bytes);
            manifest.Validate();
            if (manifest.Id != entry.Id || manifest.Version != entry.Version
                || manifest.Type != entry.Type)
                throw new InvalidDataException("Manifest does not describe the catalog entry.");
            return manifest;
        }

        /// <summary>
        /// Returns the raw bytes only after they pass ReadManifest, so callers get bytes known to
        /// match the entry; FetchManifestAsync then parses them a second time.
        /// </summary>
        internal async Task<byte[]> FetchManifestBytesAsync(
            CatalogEntry entry, CancellationToken cancel)
        {
            // Checked once before the loop, because a bad relative path would fail the same way on
            // every mirror.
            PackagePaths.CheckRelative(entry.Manifest);
            var errors = new List<string>();
            foreach (var mirror in _mirrors)
            {
                try
                {
                    var uri = new Uri(mirror, entry.Manifest);
                    var bytes = await ReadDocumentAsync(uri, cancel).ConfigureAwait(false);
                    ReadManifest(entry, bytes);
                    return bytes;
                }
                catch (Exception e) when (!cancel.IsCancellationRequested)
                {
                    errors.Add(mirror.Host + ": " + e.Message);
                }
            }
            throw new IOException("Cannot read the manifest of " + entry.Id + ". "
                + string.Join("; ", errors));
        }

        /// <summary>
        /// Downloads without a start report; DownloadPackageAsync is the variant that reports.
        /// </summary>
        public Task DownloadAsync(
            IReadOnlyCollection<PackageFile> files, string stagingFolder,
            IProgress<DownloadProgress> progress = null, int maximumParallel = 4,
            CancellationToken cancel = default(CancellationToken))
        {
            return DownloadFilesAsync(files, stagingFolder, progress, maximumParallel, cancel, null);
        }

        /// <summary>
        /// started is passed to every file's fetch and may be invoked from several parallel
        /// downloads, so it must tolerate concurrent calls.
        /// </summary>
        private async Task DownloadFilesAsync(
            IReadOnlyCollection<PackageFile> files, string stagingFolder,
            IProgress<DownloadProgress> progress, int parallel,
            CancellationToken cancel, Action started)
        {
            Directory.CreateDirectory(stagingFolder);
            // Files sharing a hash are fetched only once, because StagedPath names the staged file
            // by hash alone; two entries with the same Sha256 would otherwise race on the same
            // .part file.
            var unique = files.GroupBy(f => f.Sha256).Select(g => g.First()).ToList();
            var tracker = new Tracker(unique, progress);
            // A parallel value of zero or less still allows one download at a time.
            using (var slots = new SemaphoreSlim(Math.Max(1, parallel)))
                await Task.WhenAll(unique.Select(async file =>
                {
                    // All tasks start at once but wait here for a slot; WhenAll raises the first
                    // failure only after every task has finished.
                    await slots.WaitAsync(cancel).ConfigureAwait(false);
                    try
                    {
                        await DownloadFileAsync(
                            file, stagingFolder, tracker, cancel, started).ConfigureAwait(false);
                        // Counted only after the file is staged and verified, so a failing file
                        // never raises FilesDone.
                        tracker.FileDone();
                    }
                    finally
                    {
                        // The slot is released even on failure, so the waiting tasks still run.
                        slots.Release();
                    }
                }).ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Because the name is the hash, a staged file that already exists and matches is reused by
        /// any later download.
        /// </summary>
        public static string StagedPath(string stagingFolder, PackageFile file)
        {
            return Path.Combine(stagingFolder, file.Sha256);
        }

        private async Task DownloadFileAsync(
            PackageFile file, string folder, Tracker tracker, CancellationToken cancel,
            Action started)
        {
            var ready = StagedPath(folder, file);
            // Skips the network when the staged copy already matches; its size still counts
            // towards Received but not towards transfer speed.
            if (Hashing.FileSha256(ready) == file.Sha256)
            {
                tracker.Add(file.DownloadSize, false);
                return;
            }
            // Packed files get their own part name, so a half-downloaded gzip body is never
            // resumed as an unpacked one.
            var part = ready + (file.Packed == "gzip" ? ".gz.part" : ".part");
            var errors = new List<string>();
            // A part left by an earlier session counts towards Received but not towards speed.
            long counted = File.Exists(part) ? new FileInfo(part).Length : 0;
            tracker.Add(counted, false);
            // Turns the absolute positions reported by FetchBlobAsync into deltas for the shared
            // tracker. Example: a resumed part of 300 bytes was added above, so count(300) adds 0;
            // 100 more bytes give count(400), which adds 100; if a later attempt restarts at 0,
            // count(0) adds -400, so Received falls back instead of counting bytes twice.
            Action<long> count = total =>
            {
                tracker.Add(total - counted, true);
                counted = total;
            };
            for (var round = 0; round < Rounds; round++)
            {
                foreach (var mirror in _mirrors)
                {
                    // Checked before each attempt, so a cancel that arrives between mirrors stops
                    // the loop at once.
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        await FetchBlobAsync(
                            new Uri(mirror, file.BlobPath), part, file.DownloadSize,
                            count, cancel, started).ConfigureAwait(false);
                        // Unpack checks size and hash, and a mismatch there throws
                        // InvalidDataException, which is handled below like a corrupt download.
                        Unpack(file, part, ready);
                        return;
                    }
                    catch (InvalidDataException e)
                    {
                        // Invalid data means the part file cannot be used for resuming, so it is
                        // deleted and the next attempt starts from zero; this catch has no filter
                        // and runs even after cancellation.
                        File.Delete(part);
                        errors.Add(mirror.Host + ": " + e.Message);
                    }
                    catch (Exception e) when (!cancel.IsCancellationRequested)
                    {
                        // Other failures keep the part file, so the next mirror can resume from
                        // its length; cancellation skips this catch and propagates.
                        errors.Add(mirror.Host + ": " + e.Message);
                    }
                }
            }
            // Makes a cancel that arrived during the last attempt surface as cancellation rather
            // than as the collected IOException, for example when that attempt ended in the
            // unfiltered InvalidDataException catch.
            cancel.ThrowIfCancellationRequested();
            // Distinct collapses identical messages repeated across rounds.
            throw new IOException(file.Path + ": " + string.Join(
                "; ", errors.Distinct()));
        }

        /// <summary>
        /// Brings the part file to exactly size bytes, resuming from its current length when the
        /// server honours the range; count receives the absolute position after every step.
        /// </summary>
        private async Task FetchBlobAsync(
            Uri uri, string part, long size, Action<long> count,
            CancellationToken cancel, Action started)
        {
            var from = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part longer than the expected size cannot be a prefix of the file, so it is
            // discarded.
            if (from > size)
            {
                File.Delete(part);
                from = 0;
            }
            count(from);
            // A complete part needs no request, and Unpack checks it next; with size 0 the request
            // is still sent, and any byte in the body fails the size check.
            if (from == size && size > 0) return;

            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // Asks for the bytes from the current length to the end.
                if (from > 0) request.Headers.Range = new RangeHeaderValue(from, null);
                using (var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // A resume is accepted only for a 206 whose Content-Range starts at the
                    // requested offset.
                    var resumed = from > 0 && response.StatusCode == HttpStatusCode.PartialContent
                        && response.Content.Headers.ContentRange?.From == from;
                    if (from > 0 && !resumed)
                    {
                        // A mirror that does not accept the range is fine, till
                        // it lies about the offset.
                        if (response.StatusCode == HttpStatusCode.PartialContent)
                            throw new InvalidDataException("Unexpected range.");
                        // A full body restarts the file: from resets to 0, FileMode.Create below
                        // truncates the part, and the tracker falls back as count receives the
                        // smaller positions.
                        from = 0;
                    }
                    // Invoked only once a response is accepted for writing, so files served from
                    // staging or from complete parts never trigger it.
                    started?.Invoke();
                    using (var body = await response.Content.ReadAsStreamAsync()
                        .ConfigureAwait(false))
                    using (var file = new FileStream(
                        part, resumed ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await ReadAsync(body, buffer, cancel).ConfigureAwait(false)) != 0)
                        {
                            // Checked before writing, so the part never grows past size; with size
                            // 1000, 990 bytes written and a 20-byte read, it throws without
                            // writing.
                            if (from + n > size) throw new InvalidDataException(
                                "Download is larger than the manifest says.");
                            await file.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false);
                            from += n;
                            count(from);
                        }
                    }
                }
            }
            // A body that ends early leaves the part in place and raises an IOException, which
            // DownloadFileAsync treats as retryable, so the next mirror resumes from it.
            if (from != size) throw new IOException("Connection closed early.");
        }

        /// <summary>
        /// Turns a complete part into the staged file only after its content matches the manifest;
        /// on a mismatch it throws InvalidDataException, and the caller deletes the part.
        /// </summary>
        private static void Unpack(PackageFile file, string part, string ready)
        {
            // Clears an earlier staged copy that failed the hash check, because File.Move does not
            // overwrite an existing target.
            if (File.Exists(ready)) File.Delete(ready);
            // A null Packed value means the part holds the file exactly as it is.
            if (file.Packed == null)
            {
                if (Hashing.FileSha256(part) != file.Sha256)
                    throw new InvalidDataException("Hash does not match.");
                File.Move(part, ready);
                return;
            }
            // Decompresses into a separate file, so a failed or oversized unpack never leaves a
            // partial file at the staged path.
            var unpacked = ready + ".unpack";
            using (var packed = File.OpenRead(part))
            using (var zip = new GZipStream(packed, CompressionMode.Decompress))
            using (var output = File.Create(unpacked))
            {
                var buffer = new byte[81920];
                long written = 0;
                int n;
                while ((n = zip.Read(buffer, 0, buffer.Length)) != 0)
                {
                    written += n;
                    // Stops as soon as the output exceeds the manifest size, which bounds disk use
                    // when a body decompresses far larger than expected.
                    if (written > file.Size) throw new InvalidDataException(
                        "Unpacked file is larger than the manifest says.");
                    output.Write(buffer, 0, n);
                }
            }
            // Both the length and the hash must match the manifest's uncompressed values.
            if (new FileInfo(unpacked).Length != file.Size
                || Hashing.FileSha256(unpacked) != file.Sha256)
            {
                File.Delete(unpacked);
                throw new InvalidDataException("Hash does not match.");
            }
            File.Move(unpacked, ready);
            // The packed part is deleted only after the staged file is in place.
            File.Delete(part);
        }

        /// <summary>
        /// Reads a whole catalog or manifest into memory while bypassing caches; a non-success
        /// status throws from EnsureSuccessStatusCode.
        /// </summary>
        private async Task<byte[]> ReadDocumentAsync(Uri uri, CancellationToken cancel)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var memory = new MemoryStream())
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await ReadAsync(source, buffer, cancel).ConfigureAwait(false)) != 0)
                        {
                            // Checked before writing, so a body of exactly the limit is accepted
                            // and one byte more is rejected.
                            if (memory.Length + n > MaximumDocumentBytes)
                                throw new InvalidDataException("Document is too large.");
                            memory.Write(buffer, 0, n);
                        }
                        return memory.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Each read gets its own stall deadline, linked to the caller's token, that restarts on
        /// every call; a slow but steady download never times out, while any single read that waits
        /// longer than _stallTimeout does.
        /// </summary>
        private async Task<int> ReadAsync(Stream stream, byte[] buffer, CancellationToken cancel)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                deadline.CancelAfter(_stallTimeout);
                // Disposing the stream on cancel unblocks reads that ignore the token.
                using (deadline.Token.Register(stream.Dispose))
                {
                    try
                    {
                        return await stream.ReadAsync(
                            buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (deadline.IsCancellationRequested)
                    {
                        // A cancel from the caller is rethrown as cancellation, and only an
                        // expired deadline becomes the stall IOException, which the download loops
                        // treat as retryable.
                        cancel.ThrowIfCancellationRequested();
                        throw new IOException("The download stalled.", e);
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all the parallel downloads of one call; every update happens under _gate and
        /// reports a snapshot at once.
        /// </summary>
        private sealed class Tracker
        {
            private readonly IProgress<DownloadProgress> _progress;
            private readonly long _total;
            private readonly int _files;
            private long _received;
            private long _transferred;
            private int _done;
            private readonly object _gate = new object();
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            internal Tracker(IList<PackageFile> files, IProgress<DownloadProgress> progress)
            {
                _progress = progress;
                // Total is the sum of DownloadSize over the deduplicated files, which is the size
                // sent over the network before unpacking.
                _total = files.Sum(f => f.DownloadSize);
                _files = files.Count;
            }

            internal void Add(long bytes, bool transferred)
            {
                lock (_gate)
                {
                    _received += bytes;
                    // Only positive network deltas count towards speed, while staged hits and
                    // negative restart corrections change Received only.
                    if (transferred && bytes > 0) _transferred += bytes;
                    Report();
                }
            }

            internal void FileDone()
            {
                lock (_gate)
                {
                    _done++;
                    Report();
                }
            }

            private void Report()
            {
                if (_progress == null) return;
                // Speed is the average since the tracker was created, not a recent rate, and the
                // 0.001-second floor avoids division by zero on the first report.
                _progress.Report(new DownloadProgress
                {
                    Received = _received,
                    Total = _total,
                    FilesDone = _done,
                    FilesTotal = _files,
                    BytesPerSecond = _transferred / Math.Max(0.001, _watch.Elapsed.TotalSeconds),
                });
            }
        }

        /// <summary>
        /// Saved in the staging folder, so repeated or resumed downloads of the same package send
        /// the same EventId.
        /// </summary>
        private sealed class DownloadReceipt
        {
            public int SchemaVersion { get; set; }
            public string EventId { get; set; }
            public string Id { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Works like DownloadAsync, but when reporting is enabled the first network fetch of any
        /// file starts one report for the package, and the method waits for that report before
        /// returning even when the download failed.
        /// </summary>
        public async Task DownloadPackageAsync(
            PackageManifest manifest,
            IReadOnlyCollection<PackageFile> files,
            string stagingFolder,
            IProgress<DownloadProgress> progress = null,
            int maximumParallel = 4,
            CancellationToken cancel = default(CancellationToken))
        {
            int started = 0;
            Task report = Task.CompletedTask;
            var onStarted = _downloadEvents == null ? null : new Action(() =>
            {
                // Interlocked ensures that only the first of several parallel starts creates the
                // report task.
                if (Interlocked.Exchange(ref started, 1) == 0)
                    report = ReportDownloadAsync(manifest, stagingFolder);
            });
            try
            {
                await DownloadFilesAsync(files, stagingFolder, progress, maximumParallel, cancel, onStarted)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Report failures are caught inside ReportDownloadAsync, so this await never
                // replaces an exception from the download.
                await report.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Never throws: every failure, including saving the receipt, is logged as a trace warning.
        /// </summary>
        private async Task ReportDownloadAsync(PackageManifest manifest, string stagingFolder)
        {
            try
            {
                var path = Path.Combine(stagingFolder, "download-event.json");
                DownloadReceipt item = null;
                // An unreadable receipt is treated as absent and is replaced below.
                try
                {
                    if (File.Exists(path))
                        item = PackageJson.Read<DownloadReceipt>(File.ReadAllBytes(path));
                }
                catch (InvalidDataException) { }
                Guid eventId;
                // An existing receipt is reused only when its schema, Id and Version match and its
                // EventId parses as a GUID; otherwise a new one is saved before posting.
                if (item == null || item.SchemaVersion != 1 || item.Id != manifest.Id
                    || item.Version != manifest.Version || !Guid.TryParse(item.EventId, out eventId))
                {
                    item = new DownloadReceipt
                    {
                        SchemaVersion = 1,
                        EventId = Guid.NewGuid().ToString(),
                        Id = manifest.Id,
                        Version = manifest.Version,
                    };
                    PackageInstaller.Save(path, item);
                }
                // A two-second limit of its own, independent of the download's token, keeps
                // reporting from holding up DownloadPackageAsync for long.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                using (var request = new HttpRequestMessage(HttpMethod.Post, _downloadEvents))
                {
                    request.Content = new ByteArrayContent(PackageJson.WriteBytes(item));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var response = await _http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead,
                        timeout.Token).ConfigureAwait(false))
                        response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Package download statistics could not be reported: " + e.Message);
            }
        }

        /// <summary>
        /// Disposes the client and, with it, any handler passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
