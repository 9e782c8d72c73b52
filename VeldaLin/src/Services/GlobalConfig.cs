/*
 * Holds the process-wide settings shared by every account, loaded lazily once from settings.xml in
 * a Settings folder beside the executable and stored with XmlSerializer. Save performs a three-way
 * merge: the snapshot taken at the last load or save is the base, this object's serialized state
 * is the local side, and the current file is the disk side. That keeps edits another process made
 * to fields this process left alone. The merged XML goes to a temporary file that is swapped in,
 * and the in-memory settings are replaced with what was written. The smaller classes are the
 * serialized setting groups, and GraphicsRenderingManager applies the GPU choice to the whole
 * process.
 */
using VeldaLin.External;
using VeldaLin.GlobalScripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace VeldaLin.Services
{
    /// <summary>
    /// Global application settings, shared across all accounts.
    /// Persisted as Settings/settings.xml next to the executable.
    /// </summary>
    [XmlRoot("GlobalConfig")]
    public class GlobalConfig
    {
        /// <summary>
        /// Set once by the static constructor; DockLayoutPath and the temporary save file are both
        /// derived from it.
        /// </summary>
        private static readonly string FilePath;
        private static GlobalConfig _instance;
        /// <summary>
        /// Guards both lazy creation of the instance and the whole of Save, so two saves in one
        /// process never interleave.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// XML of the settings as last loaded or saved, used by Save as the merge base. When it is
        /// null, a default config serves as the base.
        /// </summary>
        private XElement _savedSnapshot;
        private int _sharedSchedulerMaxThreads;

        internal static string DockLayoutPath
        {
            // The layout file sits in the same folder as settings.xml.
            get { return Path.Combine(Path.GetDirectoryName(FilePath), "layout.xml"); }
        }
        /// <summary>
        /// Raised after Save has released the lock, when the file on disk differed from the last
        /// snapshot, so listeners can re-read values that changed elsewhere.
        /// </summary>
        public event EventHandler ExternalChangesLoaded;

        public static GlobalConfig Instance
        {
            get
            {
                // Double-checked: the unlocked test skips the lock once the instance exists, and
                // the second test inside the lock stops two first callers from both running Load.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = Load();
                    }
                }
                return _instance;
            }
        }

        // --- Global window settings ---

        public GlobalWindowSettings Window { get; set; } = new GlobalWindowSettings();

        // --- Notifications ---
        public GlobalNotificationSettings Notifications { get; set; } = new GlobalNotificationSettings();

        // --- Bridge ---
        public GlobalMcpSettings Mcp { get; set; } = new GlobalMcpSettings();
        public GlobalTelnetSettings Telnet { get; set; } = new GlobalTelnetSettings();

        // --- Appearance ---
        public GlobalAppearanceSettings Appearance { get; set; } = new GlobalAppearanceSettings();

        // --- Audio ---
        public GlobalAudioSettings Audio { get; set; } = new GlobalAudioSettings();

        // --- 3D Maps ---
        public GlobalMap3DSettings Map3D { get; set; } = new GlobalMap3DSettings();

        // --- Auto-update ---
        public GlobalUpdateSettings Updates { get; set; } = new GlobalUpdateSettings();

        // --- Logging ---
        public LogLevel MinimumLogLevel { get; set; } = LogLevel.INFO;

        private int _logMaxFileSizeMb = 10;
        private int _logMaxArchives = 10;
        /// <summary>Rotate logs after this many megabytes. 1-1024.</summary>
        public int LogMaxFileSizeMb
        {
            get { return _logMaxFileSizeMb; }
            // Out-of-range values are clamped rather than rejected; for example, 0 becomes 1 and
            // 5000 becomes 1024. XmlSerializer assigns through the setter, so values read from the
            // file are clamped too.
            set { _logMaxFileSizeMb = Math.Max(1, Math.Min(1024, value)); }
        }
        /// <summary>Keep at most this many archived logs before deleting the oldest. 1-1000.</summary>
        public int LogMaxArchives
        {
            get { return _logMaxArchives; }
            set { _logMaxArchives = Math.Max(1, Math.Min(1000, value)); }
        }

        /// <summary>Pushes the rotation limits to the logger.</summary>
        public void ApplyLogRotation()
        {
            // Computed in long; for example, the default 10 MB gives 10,485,760 bytes.
            Logger.MaxFileSizeBytes = LogMaxFileSizeMb * 1024L * 1024L;
            Logger.MaxArchives = LogMaxArchives;
        }

        // --- Auto-start accounts on launch ---
        public List<AutoStartEntry> AutoStartEntries { get; set; } = new List<AutoStartEntry>();

        // --- Global scripts ---
        public GlobalScriptsSettings GlobalScripts { get; set; } = new GlobalScriptsSettings();
        /// <summary>
        /// Save merges this list as one value: a local edit replaces the whole list, and only when
        /// the file's list still matches the base.
        /// </summary>
        public List<string> DisabledPlugins { get; set; } = new List<string>();

        private int _autoStartLoginSpacingSeconds = 1;
        /// <summary>Seconds to wait after launching one auto-start client before launching the next (1-60).</summary>
        public int AutoStartLoginSpacingSeconds
        {
            get { return _autoStartLoginSpacingSeconds; }
            // Clamped to 1–60, so 0 becomes 1 and 90 becomes 60.
            set { _autoStartLoginSpacingSeconds = Math.Max(1, Math.Min(60, value)); }
        }

        // --- Legacy pool toggles (migrated to the shared queue/support/combat workers) ---

        public bool SharedNetworkWorkers { get; set; } = true;

        public bool SharedWaitWorkers { get; set; } = true;

        // --- Shared automation worker pool (three domain pools shared by every account) ---

        public bool SharedQueueWorkers { get; set; }

        public bool SharedSupportWorker { get; set; }

        public bool SharedCombatWorker { get; set; }

        /// <summary>Monotonic so toggling back off reaches accounts that kept the old config.</summary>
        public int SharedWorkersRevision { get; set; }

        /// <summary>
        /// Thread cap of the shared timer pool (".wait"/".runat" scripts). 0 = leave the pool where
        /// it is (launch default 1).
        /// </summary>
        public int SharedSchedulerMaxThreads
        {
            get { return _sharedSchedulerMaxThreads; }
            // Clamped to 0–64. Negative values become 0, the "leave the pool where it is" value,
            // and 100 becomes 64.
            set { _sharedSchedulerMaxThreads = Math.Max(0, Math.Min(64, value)); }
        }

        /// <summary>
        /// Writes the merged file without clobbering concurrent edits.
        /// </summary>
        public void Save()
        {
            // Set inside the lock but acted on after it, so event handlers run without holding the
            // settings lock.
            bool externalChangesMerged = false;
            lock (_lock)
            {
                // requested is this object's current state. merged starts as a copy of it and is
                // written as-is when no file exists yet.
                XElement requested = Serialize(this);
                XElement merged = new XElement(requested);
                if (File.Exists(FilePath))
                {
                    // merged becomes the file's own XML and is edited in place into the result.
                    // diskBaseline passes the file through the serializer so it is compared in the
                    // same normalized form as the snapshot and the local state.
                    merged = XElement.Load(FilePath);
                    XElement diskBaseline = Serialize(Deserialize(merged));
                    // externalChangesMerged is true whenever the normalized file differs from the
                    // base at all, before any field is merged.
                    XElement snapshot = _savedSnapshot ?? Serialize(new GlobalConfig());
                    externalChangesMerged = !XNode.DeepEquals(diskBaseline, snapshot);
                    MergeChanges(merged, snapshot, requested, diskBaseline);
                }

                // The merged XML is deserialized before anything is written, so a document the
                // serializer cannot read throws while the file is still untouched. Serializing it
                // again gives the snapshot a later Save will compare against.
                GlobalConfig persisted = Deserialize(merged);
                XElement persistedSnapshot = Serialize(persisted);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // A unique temporary name in the same folder, so concurrent writers never share a
                // temp file and File.Replace works within one volume.
                string temporaryPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // File.Replace swaps the new file over the existing one and keeps no backup
                // because the backup argument is null. Move is used only when there is no file to
                // replace yet.
                try
                {
                    // The whole document is written and the writer closed before the swap, so
                    // settings.xml changes in a single step.
                    using (XmlWriter writer = XmlWriter.Create(temporaryPath, new XmlWriterSettings { Indent = true }))
                        merged.Save(writer);
                    // Unlike Delete+Move, failures/crashes cannot leave users with no settings.xml.
                    if (File.Exists(FilePath)) File.Replace(temporaryPath, FilePath, null);
                    else File.Move(temporaryPath, FilePath);
                }
                finally
                {
                    // On success the temporary file has already been moved away and nothing is
                    // deleted; on failure the leftover is removed.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }

                // The groups are replaced with the objects that were actually written, so this
                // instance now reflects any external edits merged in. The ?? fallbacks keep those
                // groups non-null.
                Window = persisted.Window;
                Notifications = persisted.Notifications;
                Mcp = persisted.Mcp;
                Telnet = persisted.Telnet ?? new GlobalTelnetSettings();
                Appearance = persisted.Appearance;
                Audio = persisted.Audio ?? new GlobalAudioSettings();
                Map3D = persisted.Map3D ?? new GlobalMap3DSettings();
                Updates = persisted.Updates ?? new GlobalUpdateSettings();
                MinimumLogLevel = persisted.MinimumLogLevel;
                // The logger level is set only when it differs.
                if (Logger.MinimumLevel != MinimumLogLevel)
                    Logger.MinimumLevel = MinimumLogLevel;
                LogMaxFileSizeMb = persisted.LogMaxFileSizeMb;
                LogMaxArchives = persisted.LogMaxArchives;
                // The rotation limits are pushed again because the values may have come from the
                // file.
                ApplyLogRotation();
                AutoStartEntries = persisted.AutoStartEntries;
                GlobalScripts = persisted.GlobalScripts ?? new GlobalScriptsSettings();
                AutoStartLoginSpacingSeconds = persisted.AutoStartLoginSpacingSeconds;
                DisabledPlugins = persisted.DisabledPlugins ?? new List<string>();
                SharedNetworkWorkers = persisted.SharedNetworkWorkers;
                SharedWaitWorkers = persisted.SharedWaitWorkers;
                SharedQueueWorkers = persisted.SharedQueueWorkers;
                SharedSupportWorker = persisted.SharedSupportWorker;
                SharedCombatWorker = persisted.SharedCombatWorker;
                SharedWorkersRevision = persisted.SharedWorkersRevision;
                SharedSchedulerMaxThreads = persisted.SharedSchedulerMaxThreads;
                // The snapshot is updated last and inside the lock, so the next Save merges
                // against exactly what this one wrote.
                _savedSnapshot = persistedSnapshot;
            }
            if (externalChangesMerged) ExternalChangesLoaded?.Invoke(this, EventArgs.Empty);
        }

        private static XElement Serialize(GlobalConfig config)
        {
            // Mapping the empty prefix to the empty namespace keeps XmlSerializer's xsi and xsd
            // declarations off the root element.
            XmlSerializerNamespaces blankNamespace = new XmlSerializerNamespaces();
            blankNamespace.Add("", "");
            XDocument document = new XDocument();
            using (XmlWriter writer = document.CreateWriter())
                new XmlSerializer(typeof(GlobalConfig)).Serialize(writer, config, blankNamespace);
            // Root is read after the writer is disposed, when the serialized content has been
            // flushed into the document.
            return document.Root;
        }

        private static GlobalConfig Deserialize(XElement root)
        {
            // A wrong root or an unreadable value makes XmlSerializer throw
            // InvalidOperationException; Load swallows it, but Save lets it escape.
            using (XmlReader reader = root.CreateReader())
                return (GlobalConfig)new XmlSerializer(typeof(GlobalConfig)).Deserialize(reader);
        }

        /// <summary>
        /// Field-level three-way merge: a disk value wins only when this process did not change
        /// the same field since its last load/save.
        /// </summary>
        private static void MergeChanges(XElement result, XElement baseline, XElement local, XElement disk)
        {
            // Visits only elements present in the local tree, so an element that exists only in
            // the file is never visited and stays in result unchanged.
            foreach (XElement child in local.Elements())
            {
                // At nested levels the baseline or disk parent may be null, and ?. then leaves the
                // child null.
                XElement baselineChild = baseline?.Element(child.Name);
                XElement diskChild = disk?.Element(child.Name);
                // Unchanged locally since the base, so the file's value, already in result, is
                // kept.
                if (XNode.DeepEquals(child, baselineChild)) continue;
                XElement target = result.Element(child.Name);
                // GlobalScripts is merged script by script rather than as one value.
                if (child.Name.LocalName == "GlobalScripts")
                {
                    MergeGlobalScripts(result, baselineChild, child, diskChild);
                    continue;
                }
                // An element with children that is present in all trees is merged field by field,
                // recursively. The named list elements are excluded because Element(child.Name)
                // would match only the first of several same-named items, so they are treated as
                // single values like leaves.
                if (child.Name.LocalName != "AutoStartEntries" && child.Name.LocalName != "DisabledPlugins"
                    && child.Name.LocalName != "HiddenChatTabs" && child.Name.LocalName != "ChatTabOrder"
                    && child.Name.LocalName != "RecipeBookDockAnchors"
                    && child.HasElements && baselineChild != null && diskChild != null && target != null)
                    MergeChanges(target, baselineChild, child, diskChild);
                else if (XNode.DeepEquals(diskChild, baselineChild))
                {
                    // Reached for leaves and whole lists: the local value is copied in only when
                    // the file still matches the base. If both sides changed, nothing is copied
                    // and the file's value stays. For example, with Theme base "Dark", local
                    // "Light" and file "Dark", the result is "Light"; with file "Blue", it stays
                    // "Blue".
                    if (target == null) result.Add(new XElement(child));
                    else target.ReplaceWith(new XElement(child));
                }
            }
        }

        private static void MergeGlobalScripts(XElement result, XElement baseline, XElement local, XElement disk)
        {
            // Indexes scripts by their id attribute, ignoring case. Scripts without an id never
            // enter a map or the id list, so they are left out of the result, and for a repeated
            // id only the first script is used.
            Func<XElement, Dictionary<string, XElement>> map = settings =>
            {
                var values = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
                foreach (XElement script in settings?.Element("Scripts")?.Elements("Script") ?? Enumerable.Empty<XElement>())
                {
                    string id = (string)script.Attribute("id");
                    if (!string.IsNullOrEmpty(id) && !values.ContainsKey(id)) values[id] = script;
                }
                return values;
            };
            Dictionary<string, XElement> baseMap = map(baseline),
                localMap = map(local),
                diskMap = map(disk);
            // Output order follows the file's scripts, with ids found only locally appended in
            // local order. Distinct then removes case-variant repeats.
            List<string> ids = disk?.Element("Scripts")?.Elements("Script")
                .Select(script => (string)script.Attribute("id")).Where(id => !string.IsNullOrEmpty(id)).ToList()
                ?? new List<string>();
            foreach (string id in localMap.Keys) if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase)) ids.Add(id);

            List<XElement> merged = new List<XElement>();
            foreach (string id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                baseMap.TryGetValue(id, out XElement baseScript); localMap.TryGetValue(id, out XElement localScript);
                diskMap.TryGetValue(id, out XElement diskScript);
                // The local version is taken only when it changed since the base and the file's
                // version did not; otherwise the file's version wins, including when both changed.
                // A null choice drops the script. A local deletion sticks only if the file still
                // matches the base, and a script deleted on disk is dropped even if edited
                // locally. A script new locally (no base, no disk) is kept.
                bool localChanged = !XNode.DeepEquals(localScript, baseScript);
                bool diskChanged = !XNode.DeepEquals(diskScript, baseScript);
                XElement chosen = localChanged && !diskChanged ? localScript : diskScript;
                if (chosen != null) merged.Add(new XElement(chosen));
            }
            // The rebuilt element replaces any GlobalScripts already in result, so file scripts
            // not chosen above are discarded.
            XElement scripts = new XElement("GlobalScripts", new XElement("Scripts", merged));
            XElement target = result.Element("GlobalScripts");
            if (target == null) result.Add(scripts); else target.ReplaceWith(scripts);
        }

        private static GlobalConfig Load()
        {
            // A missing, unreadable or invalid file gives defaults without any error.
            var config = new GlobalConfig();
            try
            {
                if (File.Exists(FilePath))
                    config = Deserialize(XElement.Load(FilePath));
            }
            catch { }
            // The snapshot is taken from whatever was loaded, so the first Save uses it as the
            // merge base.
            config._savedSnapshot = Serialize(config);
            return config;
        }

        static GlobalConfig()
        {
            // BaseDirectory is the application's folder, so the settings path does not depend on
            // the working directory.
            FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "settings.xml");
        }
    }

    public class GlobalWindowSettings
    {
        public bool ShowStartupSplash { get; set; } = true;
        public bool AskBeforeClosingBot { get; set; }
        public bool MinimizeToSystemTray { get; set; }
        public bool StartMinimized { get; set; }
        public bool KeepTabsWhenSwitchingAccounts { get; set; }
        public int StartupServerPresetId { get; set; } = -1;

        // Recipe book
        public bool RecipeBookCompact { get; set; }
        public bool RecipeBookDocked { get; set; }
        public bool UseCustomStartupLocation { get; set; }
        public int CustomLocationX { get; set; }
        public int CustomLocationY { get; set; }
        /// <summary>
        /// Arrays start empty rather than null, so a missing element still reads back as an empty
        /// array.
        /// </summary>
        public string[] RecipeBookDockAnchors { get; set; } = new string[0];
        public int MaxChatMessagesPerTab { get; set; } = 250;
        public int MaxInvisibleChatMessages { get; set; } = 50;
        /// <summary>
        /// Save merges HiddenChatTabs and ChatTabOrder as whole arrays, never entry by entry.
        /// </summary>
        public string[] HiddenChatTabs { get; set; } = new string[]
        {
                "SysLog", "Gm", "PetitionPlayer", "PetitionGm", "Announcement",
                "Boat", "Msn", "PartyMatch", "PartyRoomCommander", "PartyRoom",
                "Hero", "CriticalAnnouncement", "ScreenAnnouncement",
                "Battlefield", "CommandChannel", "NpcAll", "NpcShout", "System"
        };
        public string[] ChatTabOrder { get; set; } = new string[0];
        public string AccountListViewMode { get; set; } = "List";
    }

    public class GlobalNotificationSettings
    {
        public bool SuspendNotifications { get; set; }
    }

    public class GlobalAppearanceSettings
    {
        public string Theme { get; set; } = "Dark";

        public bool UseGpuAcceleration { get; set; }
    }

    public class GlobalAudioSettings
    {
        public bool MuteAll { get; set; } = true;
        public double SoundVolume { get; set; } = 0.5;
        public double MusicVolume { get; set; } = 0.5;
        public double SystemVoiceVolume { get; set; } = 0.5;
        public double TutorialVoiceVolume { get; set; } = 0.5;
        public bool RainSounds { get; set; }
    }

    public class GlobalMap3DSettings
    {
        public Map3DRenderer Renderer { get; set; }

        /// <summary>Monotonic client request; lets idle 3D pages notice a Settings-tab change.</summary>
        public int Revision { get; set; }
    }

    /// <summary>
    /// Application-wide update preferences.
    /// </summary>
    public class GlobalUpdateSettings
    {
        /// <summary>Automatically download and install an available newer release on startup.</summary>
        public bool AutoDownload { get; set; } = true;

        /// <summary>Version the user chose to skip.</summary>
        public string SkippedVersion { get; set; } = "";
    }

    public class GlobalMcpSettings
    {
        public bool Enabled { get; set; }
        public int Port { get; set; } = 8083;
    }

    public class GlobalTelnetSettings
    {
        public bool Enabled { get; set; }
        public int Port { get; set; } = 23;
        public bool LineEditing { get; set; } = true;   // Echo/Backspace/CR-LF mode vs raw keystrokes mode
        public bool RequireToken { get; set; } = true;
        public string Token { get; set; } = "";
    }

    public class GlobalScriptsSettings
    {
        /// <summary>
        /// Serialized as a Scripts element holding one Script element per definition, which is the
        /// shape MergeGlobalScripts reads by name.
        /// </summary>
        [XmlArray("Scripts"), XmlArrayItem("Script")]
        public List<GlobalScriptDefinition> Scripts { get; set; } = new List<GlobalScriptDefinition>();
    }

    public class AutoStartEntry
    {
        /// <summary>
        /// Both values are XML attributes, so each entry is one element with no children. Save
        /// merges the whole AutoStartEntries list as one value.
        /// </summary>
        [XmlAttribute("configPath")]
        public string ConfigPath { get; set; }
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; } = true;
    }

    // ── Global graphics acceleration ─────────────────────────────────────────────

    /// <summary>
    /// Applies the single global GPU-rendering preference to the whole process: WPF's
    /// <see cref="RenderOptions.ProcessRenderMode"/>, the bitmap helper's hardware-acceleration
    /// switch and the geo path interop.
    /// </summary>
    public static class GraphicsRenderingManager
    {
        /// <param name="useGpuAcceleration">True = hardware acceleration;
        /// false = software rendering.</param>
        public static void Apply(bool useGpuAcceleration)
        {
            // Default lets WPF use hardware rendering where it is available; SoftwareOnly forces
            // software rendering for the whole process.
            RenderMode mode = useGpuAcceleration
                ? RenderMode.Default
                : RenderMode.SoftwareOnly;

            // Only flush the shared image cache on an actual acceleration change.
            bool changed = Lineage.Textures.BitmapHelper.UseHardwareAcceleration != useGpuAcceleration;
            // changed was read before the helper's flag is written below; reading it afterwards
            // would always give false.
            RenderOptions.ProcessRenderMode = mode;
            Lineage.Textures.BitmapHelper.UseHardwareAcceleration = useGpuAcceleration;
            L2GeoPathInterop.UseGpuAcceleration = useGpuAcceleration;
            // Without this, cached images would keep rendering at the old setting.
            if (changed)
                Infrastructure.ImageCacheStore.Clear();
        }
    }
}
