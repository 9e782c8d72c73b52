/*
 * LoginFail: the login server refused the credentials or the order of the requests.
 */
namespace VeldaLin.Network.Packets.Login
{
    public static class x01_LoginFail
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            PacketParser.Reject(context, "Login", new PacketReader(frame, 3).ReadD());
        }
    }
}
