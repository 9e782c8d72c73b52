/*
 * LoginOk: the credentials are good; the client asks for the game servers.
 */
namespace VeldaLin.Network.Packets.Login
{
    public static class x02_LoginOk
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            context.Send.RequestServerList();
        }
    }
}
