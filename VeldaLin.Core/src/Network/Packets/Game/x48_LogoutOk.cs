/*
 * LogoutOk: the game server ended the session.
 */
namespace VeldaLin.Network.Packets.Game
{
    public static class x48_LogoutOk
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            context.Connection.OnLogout();
        }
    }
}
