/*
 * The packet table of the bot-to-bot frames (BRParser, 0xA0-0xA3) for the packet debugger. Their
 * body after the opcode is UTF-8 JSON, which no field letter describes: the format names it one
 * text field "Json" that runs to the end of the frame, and the debugger reads a bot packet's
 * "Json" field as UTF-8.
 */
using System.Collections.Generic;
using VeldaLin.Network;

namespace VeldaLin.Views.Debug
{
    public static class BotPacketDefinitions
    {
        private static readonly Dictionary<byte, PacketInfo> Packets = new Dictionary<byte, PacketInfo>
        {
            [0xA0] = new PacketInfo { Label = "RequestFullInfo", Format = "S(Json)" },
            [0xA1] = new PacketInfo { Label = "ChatMsg", Format = "S(Json)" },
            [0xA2] = new PacketInfo { Label = "BotObject", Format = "S(Json)" },
            [0xA3] = new PacketInfo { Label = "FollowCommand", Format = "S(Json)" },
        };

        /// <summary>Null for an opcode that is no bot packet.</summary>
        public static PacketInfo GetInfo(byte opcode)
        {
            return Packets.TryGetValue(opcode, out PacketInfo info) ? info : null;
        }
    }
}
