/*
 * Init, the login server's first packet: its session key replaces the preset's initial key for
 * everything after it, and the client authenticates with the credentials of the session.
 */
namespace VeldaLin.Network.Packets.Login
{
    public static class x00_Init
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            byte[] sessionKey = new PacketReader(frame, 3).ReadB();
            context.LoginCrypt.SetKey(sessionKey);
            context.Send.RequestAuthLogin(context.Session.username, context.Session.password);
        }
    }
}
