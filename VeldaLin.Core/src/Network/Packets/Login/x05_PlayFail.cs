/*
 * PlayFail: the login server refused the chosen game server.
 */
namespace VeldaLin.Network.Packets.Login
{
    public static class x05_PlayFail
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            PacketParser.Reject(context, "Game Server", new PacketReader(frame, 3).ReadD());
        }
    }
}
