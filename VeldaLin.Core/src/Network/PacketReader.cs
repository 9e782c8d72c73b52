/*
 * Reads the fields of a packet in the encodings of Opcodes (C, H, D, S, B), from a position in a
 * frame (3, after header and opcode) or in a body (1). Reading past the end throws
 * InvalidDataException, which the packet reader treats as a broken packet.
 */
using System;
using System.IO;
using System.Text;

namespace VeldaLin.Network
{
    public sealed class PacketReader
    {
        private readonly byte[] _data;

        public PacketReader(byte[] data, int position)
        {
            _data = data;
            Position = position;
        }

        public int Position { get; private set; }

        public int ReadC()
        {
            return _data[Advance(1)];
        }

        public int ReadH()
        {
            int at = Advance(2);
            return _data[at] | (_data[at + 1] << 8);
        }

        public int ReadD()
        {
            return BitConverter.ToInt32(_data, Advance(4));
        }

        public string ReadS()
        {
            int start = Position;
            while (ReadH() != 0)
            {
            }
            return Encoding.Unicode.GetString(_data, start, Position - 2 - start);
        }

        public byte[] ReadB()
        {
            int length = ReadH();
            byte[] value = new byte[length];
            Buffer.BlockCopy(_data, Advance(length), value, 0, length);
            return value;
        }

        /// <summary>Moves past count bytes and returns where they start.</summary>
        private int Advance(int count)
        {
            if (Position + count > _data.Length)
            {
                throw new InvalidDataException("Packet ends before its fields.");
            }
            Position += count;
            return Position - count;
        }
    }
}
