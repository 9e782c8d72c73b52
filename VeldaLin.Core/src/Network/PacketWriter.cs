/*
 * Builds a packet body, opcode first, in the field encodings of Opcodes (C, H, D, S, B). The
 * result goes to Connect.SendPkt, which frames it.
 */
using System;
using System.IO;
using System.Text;

namespace VeldaLin.Network
{
    public sealed class PacketWriter
    {
        private readonly MemoryStream _body = new MemoryStream();

        public PacketWriter(byte opcode)
        {
            _body.WriteByte(opcode);
        }

        public PacketWriter WriteC(int value)
        {
            _body.WriteByte((byte)value);
            return this;
        }

        public PacketWriter WriteH(int value)
        {
            _body.WriteByte((byte)value);
            _body.WriteByte((byte)(value >> 8));
            return this;
        }

        public PacketWriter WriteD(int value)
        {
            _body.Write(BitConverter.GetBytes(value), 0, 4);
            return this;
        }

        public PacketWriter WriteS(string value)
        {
            byte[] text = Encoding.Unicode.GetBytes((value ?? string.Empty) + "\0");
            _body.Write(text, 0, text.Length);
            return this;
        }

        /// <summary>H length, then the bytes; null is written as length 0.</summary>
        public PacketWriter WriteB(byte[] value)
        {
            value = value ?? new byte[0];
            WriteH(value.Length);
            _body.Write(value, 0, value.Length);
            return this;
        }

        public byte[] ToArray()
        {
            return _body.ToArray();
        }
    }
}
