/*
 * One framed packet as it passes through the account: Data is the whole frame,
 * [u16 little-endian length][opcode][fields], so the opcode is Data[2]. IncomingPacket and
 * OutgoingPacket tell the direction; IsLoginServerPacket the stage (null when unknown, the packet
 * viewer then uses the account's current stage) and IsBotToBotPacket a frame of the bot-to-bot
 * broadcast. Info and Label are filled in by the packet viewer.
 */
using System;

namespace VeldaLin.Network
{
    public abstract class Packet
    {
        public byte[] Data { get; set; }

        public DateTime Time { get; set; } = DateTime.Now;

        public bool? IsLoginServerPacket { get; set; }

        public bool IsBotToBotPacket { get; set; }

        public PacketInfo Info { get; set; }

        public string Label { get; set; }

        public static Packet Create(byte[] data, bool incoming, bool? isLoginServer = null)
        {
            Packet packet = incoming ? new IncomingPacket() : new OutgoingPacket();
            packet.Data = data;
            packet.IsLoginServerPacket = isLoginServer;
            return packet;
        }

        /// <summary>
        /// A copy with its own Data array, for sending again: it keeps direction, stage, flags,
        /// Info and Label, and its Time is the time of the copy.
        /// </summary>
        public Packet Clone()
        {
            Packet copy = (Packet)MemberwiseClone();
            copy.Data = (byte[])Data?.Clone();
            copy.Time = DateTime.Now;
            return copy;
        }
    }
}
