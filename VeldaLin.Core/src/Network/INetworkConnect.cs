/*
 * An account's connection to the login and game servers as the services call it. Connect is the
 * implementation.
 */
namespace VeldaLin.Network
{
    public interface INetworkConnect
    {
        /// <summary>Starts a login with these credentials.</summary>
        void LSLogin(string username, string password);
        /// <summary>Ends the session; AccountLoggedOut is published once it is torn down.</summary>
        void OnLogout();
        /// <summary>Sends a bot-to-bot packet (opcode first, no header) to the other bots.</summary>
        void SendBroadcast(Packet packet);
    }
}
