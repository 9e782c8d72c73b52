/*
 * Checks that GlobalConfig.Save merges with the shared settings file rather than overwriting it: a
 * field another instance changed survives a save and is loaded back, a list is written whole, and
 * shared worker settings are picked up and kept. Each test deletes the file first and reads the
 * saved XML back to check what was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VeldaLin.Services;
using Xunit;

namespace VeldaLin.Tests.App
{
    // Save pushes the log level and rotation limits to the process-wide Logger, so these run in its collection.
    // Each GlobalConfig created here stands for another process sharing Settings/settings.xml beside the program.
    [Collection("Logger")]
    public class GlobalConfigTests
    {
        /// <summary>
        /// The settings file sits in a Settings folder under the program's base directory, shared
        /// by every GlobalConfig here.
        /// </summary>
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "settings.xml");

        // Each test starts with no settings file, as on a first start.
        public GlobalConfigTests()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }

        private static XElement Disk() => XElement.Load(FilePath);

        [Fact]
        public void ASaveKeepsTheChangeAnotherProcessMadeToAnotherField()
        {
            // The first save writes port 9000, which GlobalConfig.Instance then reports.
            var first = new GlobalConfig();
            first.Mcp.Port = 9000;
            first.Save();

            GlobalConfig config = GlobalConfig.Instance;
            Assert.Equal(9000, config.Mcp.Port);
            var other = new GlobalConfig();
            other.Appearance.Theme = "Light";
            other.Save();

            bool reloaded = false;
            config.ExternalChangesLoaded += (s, e) => reloaded = true;
            // Saving after another instance changed Theme writes both changes, keeps Mcp.Port and
            // the default INFO level, and loads the other change into this instance, raising
            // ExternalChangesLoaded.
            config.Updates.SkippedVersion = "2.0.0";
            config.Save();

            XElement disk = Disk();
            Assert.Equal(("Light", "2.0.0", "9000", "INFO"), ((string)disk.Element("Appearance").Element("Theme"),
                (string)disk.Element("Updates").Element("SkippedVersion"), (string)disk.Element("Mcp").Element("Port"), (string)disk.Element("MinimumLogLevel")));
            Assert.Equal("Light", config.Appearance.Theme);
            Assert.True(reloaded);
        }

        [Fact]
        public void AListOfDockAnchorsIsSavedWhole()
        {
            new GlobalConfig().Save();      // a settings file exists, so the next save merges with it
            var config = new GlobalConfig();
            config.Window.RecipeBookDockAnchors = new[] { "Left", "Top", "Right" };
            config.Save();

            // The array reads back as assigned and the file holds one child element per anchor, in
            // order.
            Assert.Equal(new[] { "Left", "Top", "Right" }, config.Window.RecipeBookDockAnchors);
            Assert.Equal(new[] { "Left", "Top", "Right" }, Disk().Element("Window").Element("RecipeBookDockAnchors").Elements().Select(e => e.Value));
        }

        [Fact]
        public void SharedWorkerSettingsFromAnotherProcessSurviveTheNextSaves()
        {
            var config = new GlobalConfig();
            config.Save();
            var other = new GlobalConfig { SharedQueueWorkers = true, SharedSchedulerMaxThreads = 8 };
            other.Save();

            // The next save loads the other instance's worker settings into this one; the save
            // after it writes them back out instead of reverting them.
            config.Save();
            Assert.Equal((true, 8), (config.SharedQueueWorkers, config.SharedSchedulerMaxThreads));
            config.Save();
            Assert.Equal(("true", "8"), ((string)Disk().Element("SharedQueueWorkers"), (string)Disk().Element("SharedSchedulerMaxThreads")));
        }
    }
}
