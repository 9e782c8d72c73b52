/*
 * RequestFullInfo: another bot asks who is out there; an account with a character answers with
 * it (BotObject).
 */
namespace VeldaLin.Network.Packets.Bot
{
    public static class xA0_RequestFullInfo
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            if (BotPacket.Read(frame, context) == null || string.IsNullOrEmpty(context.User.Name))
                return;
            xA2_BotObject.Send(context);
        }
    }
}
