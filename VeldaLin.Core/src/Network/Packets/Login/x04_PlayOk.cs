/*
 * PlayOk: the login server lets the account on to the chosen game server with this play key;
 * the client moves to the game socket.
 */
namespace VeldaLin.Network.Packets.Login
{
    public static class x04_PlayOk
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            context.Session.playKey = new PacketReader(frame, 3).ReadD();
            ((Connect)context.Connection).GSLogin();
        }
    }
}
