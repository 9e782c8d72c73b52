/*
 * Validates package ids and the relative paths packages may write, and resolves those paths inside
 * the application folder. CheckPackageFile runs CheckRelative, then confines a path to its type's
 * install prefix and to the extensions that type allows. App packages go through a fixed set of
 * allowed locations instead. Resolve repeats CheckRelative and checks that the full path stays
 * under the root. PackSource and PackDefinition only hold data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VeldaLin.Packages
{
    public static class PackagePaths
    {
        /// <summary>
        /// Between 1 and 64 characters: a lowercase letter, then lowercase letters, digits or
        /// hyphens; \z also refuses a trailing newline that $ would accept.
        /// </summary>
        private static readonly Regex Id = new Regex(@"^[a-z][a-z0-9-]{0,63}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Case-insensitive, and any extension counts, so CON.txt and Com1 both fail.
        /// </summary>
        private static readonly Regex Reserved = new Regex(@"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\..*)?\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Allowed in plugin and script packages, and for plugin files shipped by an app package.
        /// </summary>
        private static readonly string[] StoreExtensions = { ".js", ".ts", ".json", ".xaml", ".png", ".jpg", ".ico", ".md", ".txt", ".pdf", ".htm", ".html", ".css", ".wav", ".ogg" };
        /// <summary>
        /// A root-level file with a listed extension, a single file directly in Data/ or Resources/
        /// with its extension, a .js file in one examples folder, or anything below one fixed
        /// folder under Packages/.
        /// </summary>
        private static readonly Regex AppFile = new Regex(@"^([^/]+\.(exe|dll|config|ttf|jpg|pck)|Data/[^/]+\.db|Resources/[^/]+\.tbl|Scripts/Global/Examples/[^/]+\.js|Packages/renderer-godot/.+)\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static void CheckId(string id)
        {
            if (id == null || !Id.IsMatch(id) || Reserved.IsMatch(id))
                throw new InvalidDataException("Invalid package id: " + id);
        }

        public static string InstallPrefix(string type, string id, string version)
        {
            // Maps and geodata share one folder across ids; renderer3d gets one per id and
            // version, such as Packages/sky/1.2.0/. An app's empty prefix lets every path through,
            // and CheckAppFile then decides.
            switch (type)
            {
                case "maps": return "Maps/";
                case "geodata": return "Geodata/";
                case "renderer3d": return "Packages/" + id + "/" + version + "/";
                case "plugin": return "Plugins/" + id + "/";
                case "script": return "Scripts/Artefacts/" + id + "/";
                case "app": return "";
                default: throw new InvalidDataException("Unknown package type: " + type);
            }
        }

        // Every path keeps the rules of a Windows filesystem: relative, forward
        // slashes only, no dot segments, no invalid characters, nothing named
        // after a device.
        public static void CheckRelative(string path)
        {
            // Maps/a//b.jpg fails on its empty segment, Maps/a./b.jpg on a trailing dot, and
            // Maps/nul.jpg as a reserved name.
            if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || Path.IsPathRooted(path) || path.Split('/').Any(s =>
                s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ") ||
                s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || s.IndexOfAny(new[] { ':', '*', '?', '<', '>', '|', '"' }) >= 0 ||
                Reserved.IsMatch(s)))
                throw new InvalidDataException("Invalid path: " + path);
        }

        public static void CheckPackageFile(string type, string id, string version, string path)
        {
            CheckRelative(path);
            string prefix = InstallPrefix(type, id, version);
            // Case is ignored as in Resolve, so maps/x.jpg passes the Maps/ prefix.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A " + type + " package may only write under " + prefix + ": " + path);

            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (type == "app") { CheckAppFile(path, extension); return; }
            // The part after the prefix, such as config.json for Plugins/foo/config.json. No
            // extension rule below covers renderer3d, so any file under its prefix passes.
            string within = path.Substring(prefix.Length);

            // Each package type may only carry the file types it needs.
            if (type == "maps" && extension != ".jpg" && extension != ".json" ||
                (type == "geodata" && extension != ".l2sg" && extension != ".l2j") ||
                (type == "plugin" || type == "script") && !StoreExtensions.Contains(extension))
                throw new InvalidDataException("File type not allowed in a " + type + " package: " + path);

            if (type == "plugin")
            {
                // The user's settings and logs are not files in the package.
                if (within.Equals("config.json", StringComparison.OrdinalIgnoreCase) || within.StartsWith("logs/", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A plugin package may not contain " + within);
            }
        }

        public static string Resolve(string root, string relative)
        {
            CheckRelative(relative);
            // The trailing separator keeps a sibling such as C:\AppOld from passing as inside
            // C:\App.
            string home = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // GetFullPath collapses the path before the check: root C:\App and Maps/x.jpg give
            // C:\App\Maps\x.jpg.
            string absolute = Path.GetFullPath(home + relative.Replace('/', Path.DirectorySeparatorChar));
            if (!absolute.StartsWith(home, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path leaves the folder: " + relative);
            return absolute;
        }

        // An app package may write plugin files, but not a plugin's config.json or logs.
        private static void CheckAppFile(string path, string extension)
        {
            if (path.StartsWith("Plugins/", StringComparison.OrdinalIgnoreCase))
            {
                var parts = path.Split('/');
                if (StoreExtensions.Contains(extension) && (parts.Length == 2 || (!parts[2].Equals("config.json", StringComparison.OrdinalIgnoreCase) && !parts[2].Equals("logs", StringComparison.OrdinalIgnoreCase))))
                    return;
            }
            else if (AppFile.IsMatch(path)) return;
            // Reached by anything outside the allowed locations, including Plugins/ files with
            // other extensions.
            throw new InvalidDataException("An app package may not contain " + path);
        }
    }

    public sealed class PackSource
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Pattern { get; set; } = "*";
        public bool Recursive { get; set; } = true;
    }

    public sealed class PackDefinition
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public Dictionary<string, string> Requires { get; set; } = new Dictionary<string, string>();
        public List<string> Permissions { get; set; } = new List<string>();
        public PackageArtwork Artwork { get; set; }
        public List<PackSource> Files { get; set; } = new List<PackSource>();
    }
}
