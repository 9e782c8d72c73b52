/*
 * ChatMsg: a chat line of another bot ({"Sender", "Text"}), shown in the account's chat.
 */
using VeldaLin.Enums;
using VeldaLin.Events;

namespace VeldaLin.Network.Packets.Bot
{
    public static class xA1_ChatMsg
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            var body = BotPacket.Read(frame, context);
            if (body == null)
                return;
            context.EventBus?.Publish(new ChatMessageReceived((string)body["Text"], L2ChatTypes.General, (string)body["Sender"]));
        }
    }
}
