/*
 * One entry of the server picker: a named login server with the protocol version, initial login
 * key and machine-guard prefix that server expects. Entries come from Data/server-presets.json
 * (ServerPresetCatalog); Custom (Id 0) is the built-in entry whose login server comes from the
 * account options (LoginServerIP/LoginServerPort), so its LoginHost is empty.
 */
using System;

namespace VeldaLin.Network
{
    public class ServerConnectionPreset
    {
        public const int CustomSelectionId = 0;

        /// <summary>Initial login key of presets that name none, Custom included (16 bytes, hex).</summary>
        public const string DefaultInitialLoginKey = "5E1DA7C04B92F36A0D8815E27C44B9A1";

        /// <summary>Login port Custom falls back to when a client's settings name none.</summary>
        public const int DefaultLoginPort = 2106;

        public static readonly ServerConnectionPreset Custom = new ServerConnectionPreset
        {
            Id = CustomSelectionId,
            Name = "Custom",
            LoginHost = string.Empty,
            LoginPort = DefaultLoginPort
        };

        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>Image path or URI shown beside the name; null for none.</summary>
        public string Favicon { get; set; }

        public string LoginHost { get; set; }

        public int LoginPort { get; set; }

        public int ProtocolVersion { get; set; } = ProtocolProfile.DefaultVersion;

        /// <summary>Hex; empty for DefaultInitialLoginKey.</summary>
        public string InitialLoginKey { get; set; }

        /// <summary>Asks Connect for a machine guard with this prefix; empty for none.</summary>
        public string GuardIdentityPrefix { get; set; }

        public ProtocolProfile CreateProtocolProfile(byte[] guard)
        {
            return new ProtocolProfile
            {
                Version = ProtocolVersion,
                Guard = guard
            };
        }

        public byte[] GetInitialLoginKey()
        {
            return Convert.FromHexString(string.IsNullOrWhiteSpace(InitialLoginKey) ? DefaultInitialLoginKey : InitialLoginKey);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
