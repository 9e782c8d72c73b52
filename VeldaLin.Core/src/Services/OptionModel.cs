/*
 * The account's options as Core reads them, and their account config file. The program's Option
 * derives from it and adds the editor state, the views over these lists and the XML serializer. The
 * login name and password are the account's credentials as the config holds them; then come the
 * connection options (server preset or login server, game server and its override, reconnect), the
 * chosen server and character that let a login go on by itself, bot-to-bot talk, what the account
 * does on entering the world, and the automation lists. ScriptsList reaches the derived class's
 * scripts through HostScripts.
 * Load reads an account config file (the XML Option is saved as, one element a value, named as the
 * property): a file that does not validate is repaired if it can be (elements that do not read are
 * dropped, with a warning in the log), else LastLoadError tells why. The read values replace these;
 * the lists the views are built over are refilled in place, and the derived class takes over its
 * scripts and watch bars. Save writes the options to a snapshot beside the file, which then takes
 * the file's place, so a failed save leaves the file as it was; an edit of some elements of the
 * saved file (Option.TrySaveEditedCombatZone) goes through the same snapshot steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.JavaScript;
using VeldaLin.Network;
using VeldaLin.Options;
using VeldaLin.Queues;

namespace VeldaLin.Services
{
    public abstract class OptionModel : INotifyPropertyChanged
    {
        private const string SnapshotExtension = ".saving";

        /// <summary>The account these options belong to; null for options read from a file only.</summary>
        protected IAccountContext context;

        public event PropertyChangedEventHandler PropertyChanged;

        public string LoginName { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        /// <summary>The config file's name (without its folder and extension), from the last Load or Save.</summary>
        [XmlIgnore]
        public string Name { get; private set; }
        /// <summary>Why the last Load failed; null after a successful one.</summary>
        [XmlIgnore]
        public string LastLoadError { get; private set; }

        /// <summary>False, with the reason in LastLoadError, when the file cannot be read as a config.</summary>
        public bool Load(string path)
        {
            try
            {
                string xml = File.ReadAllText(path);
                XmlOptionValidationResult validation = ValidateXml(xml);
                if (!validation.IsValid)
                {
                    if (!TryRepairXml(xml, out string repairedXml, out XmlOptionValidationResult repair))
                    {
                        LastLoadError = validation.Message;
                        return false;
                    }
                    Logger.Warning(Path.GetFileName(path) + ": " + repair.Message);
                    xml = repairedXml;
                }
                ApplyConfig(DeserializeXml(xml));
                Name = Path.GetFileNameWithoutExtension(path);
                LastLoadError = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                LastLoadError = ex.Message;
                return false;
            }
        }

        /// <summary>Writes the options to the config file at path; false, with the reason logged, if it could not.</summary>
        public bool Save(string path)
        {
            string xml;
            try
            {
                xml = SerializeXml();
            }
            catch (InvalidOperationException ex)
            {
                Logger.Error(ex, "Could not serialize the options for " + path);
                return false;
            }
            string snapshotPath = path + SnapshotExtension;
            if (!TryWriteSaveSnapshot(snapshotPath, xml))
                return false;
            CompleteSaveSnapshot(snapshotPath);
            Name = Path.GetFileNameWithoutExtension(path);
            return true;
        }

        /// <summary>The config as saved at filePath, for an edit of some of its elements, and the snapshot file to write the edit to.</summary>
        protected bool TryCreateSaveSnapshot(string filePath, out string snapshotPath, out string xml)
        {
            snapshotPath = filePath + SnapshotExtension;
            try
            {
                xml = File.ReadAllText(filePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Error(ex, "Could not read " + filePath);
                xml = null;
                return false;
            }
        }

        protected bool TryWriteSaveSnapshot(string snapshotPath, string xml)
        {
            try
            {
                File.WriteAllText(snapshotPath, xml);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Error(ex, "Could not write " + snapshotPath);
                return false;
            }
        }

        /// <summary>The written snapshot takes the place of the config file.</summary>
        protected void CompleteSaveSnapshot(string snapshotPath)
        {
            File.Move(snapshotPath, snapshotPath.Substring(0, snapshotPath.Length - SnapshotExtension.Length), true);
        }

        /// <summary>Binds the options to their account: the derived class builds its collections over the account's lists, then over its own.</summary>
        protected void AttachContext(IAccountContext account)
        {
            context = account;
            CreateHostCollections();
            OnContextAttached();
        }

        private void ApplyConfig(OptionModel source)
        {
            foreach (PropertyInfo property in typeof(OptionModel).GetProperties())
            {
                if (property.SetMethod != null && property.SetMethod.IsPublic && !property.IsDefined(typeof(XmlIgnoreAttribute))
                    && property.Name != nameof(CbAutoSummonSelectedItem))
                    property.SetValue(this, property.GetValue(source));
            }
            AutoItemsList.ReplaceSafe(source.AutoItemsList);
            AutoSkillsList.ReplaceSafe(source.AutoSkillsList);
            CombatItemsList.ReplaceSafe(source.CombatItemsList);
            CombatSkillsList.ReplaceSafe(source.CombatSkillsList);
            JsVariablesList.Clear();
            JsVariablesList.AddRange(source.JsVariablesList);
            OnMobSettingsReplaced();
            ApplyScripts(source);
            ApplyWatchBars(source);
            if (source.CbAutoSummonSelectedItem != null)
                RestoreAutoSummonSelection(source.CbAutoSummonSelectedItem);
            else
                CbAutoSummonSelectedItem = null;
            OnConfigApplied();
            RaisePropertyChanged(null);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Stores value and notifies; false when it was the value already.</summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>A value the settings pages edit: stored and notified as SetField does.</summary>
        protected void SetEditorField<T>(ref T field, T value, string propertyName)
        {
            SetField(ref field, value, propertyName);
        }

        public ConnectionMode ConnectionMode { get; set; }
        /// <summary>ServerConnectionPreset id; 0 (Custom) takes LoginServerIP and LoginServerPort.</summary>
        public int ServerPresetId { get; set; }
        public string LoginServerIP { get; set; }
        public int LoginServerPort { get; set; } = ServerConnectionPreset.DefaultLoginPort;
        /// <summary>Id of the game server to pick from the server list; 0 picks the only one or asks.</summary>
        public int ServerId { get; set; }
        /// <summary>Name of the character to pick from the character list; empty picks the only one or asks.</summary>
        public string CharacterName { get; set; }
        /// <summary>The game server of this login, from the server list.</summary>
        [XmlIgnore]
        public GameServerEntry SelectedServer { get; set; }
        public bool OverwriteRealmIpAndPort { get; set; }
        public string GameServerIP { get; set; }
        public int GameServerPort { get; set; }

        public bool AutoReconnect { get; set; } = true;
        /// <summary>Seconds before the first reconnect; later ones wait longer.</summary>
        public int AutoReconDelay { get; set; } = 30;
        /// <summary>Reconnects after a drop before giving up; 0 for no limit.</summary>
        public int AutoReconMaxTries { get; set; }

        public bool EnableBotToBotComm { get; set; }
        public bool BotToBotNetworkBroadcast { get; set; }

        public bool AutoSummon { get; set; }
        public L2Entity CbAutoSummonSelectedItem { get; set; }
        public bool SendParty { get; set; }
        public List<NameCheck> NamesSendPartyList { get; set; } = new List<NameCheck>();
        /// <summary>Names of the account's own characters, which the resurrect targets keep listed.</summary>
        public List<string> NameList { get; set; } = new List<string>();
        public PartyLauncher resurrectListItem { get; set; } = new PartyLauncher();

        // The views of the settings pages are built over these lists, so a Load refills them in place.
        public AutoItemCollection AutoItemsList { get; } = new AutoItemCollection();
        public AutoSkillCollection AutoSkillsList { get; } = new AutoSkillCollection();
        public SafeList<AutoItem> CombatItemsList { get; } = new SafeList<AutoItem>();
        public SafeList<CombatSkill> CombatSkillsList { get; } = new SafeList<CombatSkill>();
        public List<JsVariable> JsVariablesList { get; } = new List<JsVariable>();
        public List<L2MobSettings> MobSettingsList { get; set; } = new List<L2MobSettings>();

        private int _advCombatValue;
        /// <summary>The value of the advanced combat condition (for an aura effect, the id of its skill).</summary>
        public int AdvCombatValue
        {
            get { return _advCombatValue; }
            set { SetField(ref _advCombatValue, value, nameof(AdvCombatValue)); }
        }

        public CombatZoneTypes CombatZoneType { get; set; }
        public WorldCombatZone CustomCombatZone { get; set; }

        [XmlIgnore]
        public IScriptsCollection ScriptsList => HostScripts;

        /// <summary>The derived class's scripts; none in OptionModel itself.</summary>
        protected virtual IScriptsCollection HostScripts => null;

        // What the derived class adds to AttachContext and Load; OptionModel itself has nothing to add.
        protected virtual void CreateHostCollections()
        {
        }

        protected virtual void OnContextAttached()
        {
        }

        protected virtual void ApplyScripts(OptionModel source)
        {
        }

        protected virtual void ApplyWatchBars(OptionModel source)
        {
        }

        protected virtual void RestoreAutoSummonSelection(L2Entity saved)
        {
            CbAutoSummonSelectedItem = saved;
        }

        protected virtual void OnMobSettingsReplaced()
        {
        }

        protected virtual void OnConfigApplied()
        {
        }

        public virtual void StartEnabledScripts()
        {
        }

        public virtual Task StartEnabledScriptsAsync()
        {
            return Task.CompletedTask;
        }

        // The XML of the config file, as the derived class's serializer writes and reads it.
        protected abstract string SerializeXml();
        protected abstract XmlOptionValidationResult ValidateXml(string xml);
        protected abstract OptionModel DeserializeXml(string xml);
        protected abstract bool TryRepairXml(string xml, out string repairedXml, out XmlOptionValidationResult validation);
    }
}
