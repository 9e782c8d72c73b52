/*
 * Reads the server presets shipped with the program in Data/server-presets.json beside the
 * program files: a JSON array of ServerConnectionPreset objects (Id, Name, Favicon, LoginHost,
 * LoginPort, ProtocolVersion, InitialLoginKey, GuardIdentityPrefix). The file is read on every
 * call, so an edit takes effect on the next login attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VeldaLin.Network
{
    public static class ServerPresetCatalog
    {
        private static readonly string PresetsPath = Path.Combine(AppContext.BaseDirectory, "Data", "server-presets.json");

        /// <summary>Every preset of the file; throws when the file is missing or malformed.</summary>
        public static List<ServerConnectionPreset> Load()
        {
            return JsonConvert.DeserializeObject<List<ServerConnectionPreset>>(File.ReadAllText(PresetsPath))
                ?? new List<ServerConnectionPreset>();
        }

        /// <summary>The preset with this id; Custom for 0 (without reading the file) and for an unknown id.</summary>
        public static ServerConnectionPreset Resolve(int id)
        {
            if (id == ServerConnectionPreset.CustomSelectionId)
            {
                return ServerConnectionPreset.Custom;
            }
            return Load().FirstOrDefault(p => p.Id == id) ?? ServerConnectionPreset.Custom;
        }
    }
}
