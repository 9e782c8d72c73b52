/*
 * KeyPacket, the game server's answer to ProtocolVersion: both ends key their GameCrypt with it
 * from the next packet on. The game server is connected; the client authenticates with the play
 * key of the login server.
 */
namespace VeldaLin.Network.Packets.Game
{
    public static class x40_KeyPacket
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            context.GameCrypt.SetKey(new PacketReader(frame, 3).ReadB());
            context.isGSConnected = true;
            ((Connect)context.Connection).OnGameServerConnected();
            context.Send.AuthLogin(context.Session.username, context.Session.playKey);
        }
    }
}
