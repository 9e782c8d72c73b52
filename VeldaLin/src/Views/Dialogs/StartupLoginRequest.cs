/*
 * What the startup sign-in dialog hands back after Connect: the server preset, the account's
 * credentials and, for the Custom preset (Id 0) only, the client executable and the login host and
 * port read from its l2.ini. The caller creates an account, puts the request into its options
 * (ApplyTo) and logs it in.
 */
using VeldaLin.Network;
using VeldaLin.Services;

namespace VeldaLin.Views.Dialogs
{
    public sealed class StartupLoginRequest
    {
        public StartupLoginRequest(int presetId, string username, string password, string clientExePath, string loginHost, int loginPort)
        {
            PresetId = presetId;
            Username = username;
            Password = password;
            ClientExePath = clientExePath;
            LoginHost = loginHost;
            LoginPort = loginPort;
        }

        public int PresetId { get; }
        public string Username { get; }
        public string Password { get; }
        /// <summary>Null unless the preset is Custom.</summary>
        public string ClientExePath { get; }
        /// <summary>Null unless the preset is Custom.</summary>
        public string LoginHost { get; }
        /// <summary>0 unless the preset is Custom.</summary>
        public int LoginPort { get; }

        /// <summary>The credentials and the preset; for Custom also the login host and port, which Connect reads from the options.</summary>
        public void ApplyTo(OptionModel options)
        {
            options.LoginName = Username;
            options.Password = Password;
            options.ServerPresetId = PresetId;
            if (PresetId == ServerConnectionPreset.CustomSelectionId)
            {
                options.LoginServerIP = LoginHost;
                options.LoginServerPort = LoginPort;
            }
        }
    }
}
