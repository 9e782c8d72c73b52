/*
 * Builds a temporary app folder holding renderer modules, each a folder with an executable, a pack
 * and a JSON manifest, and checks which one RendererModule.Find picks for a protocol. For protocol
 * 2 the highest version wins, compared as a version, so 1.10 beats 1.9. A module whose executable
 * entry is a path is not accepted. Protocol 1 falls back to the exe and pck pair in the app folder
 * itself, which carries no version.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using VeldaLin.Localization;
using Xunit;

namespace VeldaLin.Tests.Core
{
    public class RendererModuleTests
    {
        [Fact]
        public void FindsTheNewestModuleOfAProtocolAndTheLegacyPairForProtocolOne()
        {
            string app = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.False(RendererModule.AnyInstalled(app));
                // The module root and two manifest keys are hidden strings; the tree uses their tokens.
                string root = Path.Combine(app, BooleanParsing.abu(), BooleanParsing.abV());
                Module(root, "a", "1.9", 2, "r.exe");
                Module(root, "b", "1.10", 2, "r.exe");
                Module(root, "c", "9.0", 3, "../r.exe");    // a path, not a file name
                Assert.Equal(Path.Combine(root, "b"), RendererModule.Find(app, 2).Folder);
                Assert.Equal("1.10.0", RendererModule.Find(app, 2).Version.ToString(3));   // a two-part version reads as three
                // Module c names ../r.exe, so protocol 3 has no valid module.
                Assert.Null(RendererModule.Find(app, 3));
                // Before the legacy pair exists, protocol 1 finds nothing.
                Assert.Null(RendererModule.Find(app, 1));

                File.WriteAllText(Path.Combine(app, "VeldaLin.MapRenderer.exe"), "");
                File.WriteAllText(Path.Combine(app, "VeldaLin.MapRenderer.pck"), "");
                var legacy = RendererModule.Find(app, 1);
                Assert.Equal((app, (Version)null, Path.Combine(app, "VeldaLin.MapRenderer.pck")), (legacy.Folder, legacy.Version, legacy.Pack));
            }
            finally
            {
                Directory.Delete(app, true);
            }
        }

        private static void Module(string root, string name, string version, int protocol, string executable)
        {
            string dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            File.WriteAllText(Path.Combine(dir, "r.exe"), "");
            File.WriteAllText(Path.Combine(dir, "r.pck"), "");
            // Version and protocol are stored under the keys that BooleanParsing's calls return;
            // executable and pack use plain keys.
            var manifest = new JObject { [BooleanParsing.p()] = version, [BooleanParsing.Q()] = protocol, ["executable"] = executable, ["pack"] = "r.pck" };
            File.WriteAllText(Path.Combine(dir, RendererModule.ManifestName), manifest.ToString());
        }
    }
}
