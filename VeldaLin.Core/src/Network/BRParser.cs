/*
 * Routes one bot-to-bot packet to a handler chosen by the opcode in byte 2, after optionally
 * publishing a copy for debug listeners. Exceptions raised while parsing or handling are caught
 * and written to the error log.
 */
using System;
using VeldaLin.Events;

namespace VeldaLin.Network
{
    public static class BRParser
    {
        public static void Parse(byte[] buff, IAccountContext context)
        {
            try
            {
                // Byte 2 holds the opcode, so anything shorter than 3 bytes is ignored;
                // BroadcastHub.Listen drops such datagrams for the same reason.
                if (buff.Length < 3)
                    return;

                byte op = buff[2];
                // Cheap gate first: only build the captured packet when someone listens for it.
                if (context.EventBus?.HasSubscribers<DebugPacketCaptured>() == true)
                {
                    // Cloning gives subscribers their own array, independent of whatever the
                    // handlers below do with buff.
                    Packet packet = Packet.Create((byte[])buff.Clone(), true, false);
                    packet.IsBotToBotPacket = true;
                    context.EventBus.Publish(new DebugPacketCaptured(packet));
                }

                // Opcodes outside 0xA0 to 0xA3 match no case and are ignored without logging.
                switch (op)
                {
                    case 0xA0:
                        Packets.Bot.xA0_RequestFullInfo.handle(buff, context);
                        break;
                    case 0xA1:
                        Packets.Bot.xA1_ChatMsg.handle(buff, context);
                        break;
                    case 0xA2:
                        Packets.Bot.xA2_BotObject.handle(buff, context);
                        break;
                    case 0xA3:
                        Packets.Bot.xA3_FollowCommand.handle(buff, context);
                        break;
                }
            }
            catch (System.Threading.ThreadAbortException e)
            {
                Logger.Error(e.Message + Environment.NewLine + e.StackTrace);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message + Environment.NewLine + e.StackTrace);
            }
        }
    }
}
