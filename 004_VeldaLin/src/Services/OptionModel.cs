/*
 * The account's options as Core reads them. The program's Option derives from it and adds the
 * editor state, the automation lists and the saving of the account config. The login name and
 * password are the account's credentials as the config holds them; then come the connection
 * options (server preset or login server, game server and its override, reconnect), the chosen
 * server and character that let a login go on by itself, bot-to-bot talk, and what the account
 * does on entering the world. Load reads the credentials and the group from an account config
 * file (the XML that Option is saved as, one element a value, named as the property).
 * ScriptsList reaches the derived class's scripts through HostScripts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.JavaScript;
using VeldaLin.Network;
using VeldaLin.Options;
using VeldaLin.Queues;

namespace VeldaLin.Services
{
    public class OptionModel
    {
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        /// <summary>Why the last Load failed; null after a successful one.</summary>
        [XmlIgnore]
        public string LastLoadError { get; private set; }

        /// <summary>False, with the reason in LastLoadError, when the file cannot be read as a config.</summary>
        public bool Load(string path)
        {
            try
            {
                XElement root = XDocument.Load(path).Root;
                LoginName = (string)root.Element(nameof(LoginName));
                Password = (string)root.Element(nameof(Password));
                Group = (string)root.Element(nameof(Group));
                LastLoadError = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                LastLoadError = ex.Message;
                return false;
            }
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
        public AutoItemCollection AutoItemsList { get; set; } = new AutoItemCollection();
        public AutoSkillCollection AutoSkillsList { get; set; } = new AutoSkillCollection();

        [XmlIgnore]
        public IScriptsCollection ScriptsList => HostScripts;

        /// <summary>The derived class's scripts; none until the program's Option is in use.</summary>
        protected virtual IScriptsCollection HostScripts => null;
    }
}
