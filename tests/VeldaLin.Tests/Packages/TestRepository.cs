/*
 * A package repository for the tests: PackageRepository publishes into a temporary folder and a
 * tiny HTTP server on 127.0.0.1 (port 0) serves that folder as the mirror. Whole files are
 * answered with 200, which the downloader accepts in place of a range.
 */
namespace VeldaLin.Tests.Packages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using VeldaLin.Packages;

    sealed class TestRepository : IDisposable
    {
        public static readonly SigningKey Key = SigningKey.Generate("test");
        public static readonly IReadOnlyDictionary<string, string[]> Environment =
            new Dictionary<string, string[]> { ["veldalin"] = new[] { "1.0.0" } };

        readonly string _root = Path.Combine(Path.GetTempPath(), "veldalin-" + Guid.NewGuid().ToString("N"));
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public string Folder => Path.Combine(_root, "repo");
        public string App => Path.Combine(_root, "app");
        public Uri Mirror { get; }
        public PackageRepository Repository { get; }

        public TestRepository(SigningKey key = null)
        {
            Repository = new PackageRepository(Folder, key ?? Key);
            _listener.Start();
            Mirror = new Uri("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/");
            _ = ServeAsync();
        }

        public PackageDownloader Downloader() => new PackageDownloader(new[] { Mirror });
        public ContentSetup Setup() => new ContentSetup(App, Downloader(), Key.PublicPart());
        public AppUpdate Update() => new AppUpdate(App, Downloader(), Key.PublicPart());

        /// <summary>Publishes files given as (package path, text) from a fresh source folder.</summary>
        public PackResult Publish(string id, string type, string version, (string Path, string Text)[] files,
            Dictionary<string, string> requires = null)
        {
            var source = Path.Combine(_root, "src", Guid.NewGuid().ToString("N"));
            Write(Path.Combine(source, "files"), files);
            var definition = new PackDefinition { Id = id, Type = type, Title = id, Files = { new PackSource { From = "files", To = "" } } };
            if (requires != null) definition.Requires = requires;
            return Repository.Publish(definition, source, version);
        }

        public static void Write(string folder, params (string Path, string Text)[] files)
        {
            foreach (var (path, text) in files)
            {
                var full = Path.Combine(folder, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, text);
            }
        }

        public string Read(string path) => File.Exists(Path.Combine(App, path)) ? File.ReadAllText(Path.Combine(App, path)) : null;

        async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(client));
            }
        }

        void Answer(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var target = reader.ReadLine().Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    var path = Path.Combine(Folder, Uri.UnescapeDataString(target.Split('?')[0].TrimStart('/')));
                    var body = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
                    stream.Write(Encoding.ASCII.GetBytes((File.Exists(path) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                        + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                    stream.Write(body);
                }
            }
            catch (IOException) { }
        }

        public void Dispose()
        {
            _listener.Stop();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }

    sealed class LastProgress : IProgress<DownloadProgress>
    {
        public DownloadProgress Last { get; private set; }
        public void Report(DownloadProgress value) => Last = value;
    }
}
