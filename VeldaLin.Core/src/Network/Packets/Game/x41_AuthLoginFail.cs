/*
 * AuthLoginFail: the game server refused the play key.
 */
namespace VeldaLin.Network.Packets.Game
{
    public static class x41_AuthLoginFail
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            PacketParser.Reject(context, "Game Server", new PacketReader(frame, 3).ReadD());
        }
    }
}
