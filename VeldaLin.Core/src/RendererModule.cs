/*
 * Locates an installed map renderer under an application folder. Find and AnyInstalled both go
 * through Discover, which lists the subfolders of a fixed directory under the application folder
 * and hands each one to TryLoad. TryLoad reads that folder's manifest and, through ResolveFile,
 * accepts only executable and pack names that are plain file names of files that exist. Find picks
 * the highest Version among the modules with a matching protocol. Only for protocol 1 does it fall
 * back to the pair of legacy files lying directly in the application folder. Discover is lazy, so
 * the disk is scanned again on every enumeration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VeldaLin.Localization;
using Newtonsoft.Json.Linq;

namespace VeldaLin
{
    /// <summary>
    /// An installed map renderer and where it lives.
    ///
    /// The module is a folder rather than a single file: a Godot .NET build is an apphost plus the
    /// runtime it brings along, so the executable and pack are named by the module's manifest
    /// instead of being hardcoded here.
    /// </summary>
    public sealed class RendererModule
    {
        public const string Id = "renderer-godot";
        /// <summary>
        /// Must sit at the top level of each module folder; a folder without it is skipped.
        /// </summary>
        public const string ManifestName = "renderer.json";

        /// <summary>
        /// This and LegacyPack are looked for directly in the application folder, both by the
        /// protocol 1 fallback and by AnyInstalled.
        /// </summary>
        private const string LegacyExecutable = "VeldaLin.MapRenderer.exe";
        private const string LegacyPack = "VeldaLin.MapRenderer.pck";

        /// <summary>
        /// Private: instances come only from TryLoad or from the legacy fallback in Find.
        /// </summary>
        private RendererModule(string folder, Version version, int protocol, string executable, string pack)
        {
            Folder = folder;
            // Null for the legacy fallback; modules loaded by TryLoad always have one.
            Version = version;
            Protocol = protocol;
            Executable = executable;
            Pack = pack;
        }

        public string Folder { get; }
        public Version Version { get; }
        /// <summary>
        /// Taken from the manifest and 0 when absent, so a manifest without that field only matches
        /// Find(folder, 0).
        /// </summary>
        public int Protocol { get; }

        public string Executable { get; }
        public string Pack { get; }

        /// <summary>
        /// The installed module speaking <paramref name="protocol"/>, if there is one.
        /// </summary>
        /// <remarks>
        /// The newest module folder speaking the protocol wins. Only for protocol 1 is the flat
        /// arrangement in the application folder used as a fallback; returning null tells the caller
        /// that no usable renderer is installed.
        /// </remarks>
        public static RendererModule Find(string applicationFolder, int protocol)
        {
            // Version compares its parts as numbers, so 1.10 beats 1.9.
            var modern = Discover(applicationFolder)
                .Where(m => m.Protocol == protocol)
                .OrderByDescending(m => m.Version)
                .FirstOrDefault();
            if (modern != null)
                return modern;

            // Modules for other protocols have no flat fallback.
            if (protocol != 1)
                return null;

            var flat = Path.Combine(applicationFolder, LegacyExecutable);
            var pack = Path.Combine(applicationFolder, LegacyPack);
            // The executable and pack must both exist, otherwise the result is null.
            return File.Exists(flat) && File.Exists(pack)
                ? new RendererModule(applicationFolder, null, 1, flat, pack)
                : null;
        }

        /// <summary>
        /// True when any module is installed, whatever protocol it speaks.
        /// Used to tell "no renderer" apart from "renderer for a protocol this Core does not know".
        /// </summary>
        public static bool AnyInstalled(string applicationFolder)
        {
            // Any() stops at the first loadable module, so the remaining folders are not read.
            return Discover(applicationFolder).Any()
                || (File.Exists(Path.Combine(applicationFolder, LegacyExecutable))
                    && File.Exists(Path.Combine(applicationFolder, LegacyPack)));
        }

        private static IEnumerable<RendererModule> Discover(string applicationFolder)
        {
            var root = Path.Combine(applicationFolder, BooleanParsing.abu(), BooleanParsing.abV());
            string[] folders;
            try
            {
                // A missing root gives an empty list rather than an error.
                folders = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // C# does not allow yield return inside a try block that has a catch, so the
                // directory list is read in full before the loop.
                yield break;
            }

            foreach (var folder in folders)
            {
                // Folders that fail to load are skipped silently.
                var module = TryLoad(folder);
                if (module != null)
                    yield return module;
            }
        }

        /// <summary>
        /// A module whose manifest is unreadable or whose files are missing is not installed - the
        /// same answer a user gets in a file manager, so the catalog offering a fix for it is right.
        /// </summary>
        private static RendererModule TryLoad(string folder)
        {
            try
            {
                var manifestPath = Path.Combine(folder, ManifestName);
                if (!File.Exists(manifestPath))
                    return null;

                var manifest = JObject.Parse(File.ReadAllText(manifestPath));
                // Version.TryParse needs at least major.minor, so a manifest version of "2"
                // rejects the module.
                if (!Version.TryParse((string)manifest[BooleanParsing.p()], out var version))
                    return null;
                // A two-part "x.y" reads as x.y.0, so callers can always ask for three parts.
                if (version.Build < 0)
                    version = new Version(version.Major, version.Minor, 0);

                // A missing token casts to null and becomes 0; a token that is not a number
                // throws, which the catch below turns into null.
                var protocol = (int?)manifest[BooleanParsing.Q()] ?? 0;
                // A missing name casts to null, and ResolveFile rejects it.
                var executable = ResolveFile(folder, (string)manifest["executable"]);
                var pack = ResolveFile(folder, (string)manifest["pack"]);
                return executable == null || pack == null
                    ? null
                    : new RendererModule(folder, version, protocol, executable, pack);
            }
            catch (Exception)
            {
                // Malformed JSON, I/O errors and wrong token types all mean the same thing here:
                // not installed.
                return null;
            }
        }

        /// <summary>
        /// File names only, never paths. The manifest comes out of a downloaded package, so a name with
        /// a separator must not be able to point launch outside the module folder.
        /// </summary>
        private static string ResolveFile(string folder, string name)
        {
            // Example: "../x.exe" gives a file name of "x.exe", which differs from the name, so it
            // is rejected.
            if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name))
                return null;

            var path = Path.Combine(folder, name);
            // Existence is checked only now; the file is not opened.
            return File.Exists(path) ? path : null;
        }
    }
}
