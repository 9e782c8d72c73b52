/*
 * The framed read side of an account's owned socket. Frames on both stages are
 * [u16 little-endian length, counting the 2 header bytes][body]; ReadFrame returns the whole frame,
 * header included, so the opcode is Data[2] as everywhere else. With shared network workers the
 * transport owns the reader of the attached socket (AttachSocket); otherwise Connect keeps the
 * reader from CreateReader in context.binReader.
 * A hold marks the swap from the login socket to the game socket (GSLogin): while IsHeld, the
 * login socket is closed on purpose, so a read failing then is no disconnect and the reader waits
 * for the new socket. Connect replaces the transport on every reset; Dispose releases the reader.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace VeldaLin.Network
{
    public class SocketPacketTransport : IDisposable
    {
        public const int HeaderSize = 2;
        public const int PollMilliseconds = 250;

        private readonly object _sync = new object();
        private BinaryReader _reader;
        private bool _held;
        private bool _disposed;

        public SocketPacketTransport()
        {
        }

        public bool IsHeld
        {
            get { lock (_sync) { return _held; } }
        }

        /// <summary>Reserves the transport for a socket swap. False when disposed or already held.</summary>
        public bool BeginHold()
        {
            lock (_sync)
            {
                if (_disposed || _held)
                {
                    return false;
                }
                _held = true;
                return true;
            }
        }

        public void EndHold()
        {
            lock (_sync)
            {
                _held = false;
            }
        }

        /// <summary>Makes sock the socket ReadFrame reads from; the previous reader is released.</summary>
        public void AttachSocket(Socket sock)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(SocketPacketTransport));
                }
                _reader?.Dispose();
                _reader = CreateReader(sock);
            }
        }

        /// <summary>A reader over the socket that leaves closing the socket to its owner.</summary>
        public static BinaryReader CreateReader(Socket sock)
        {
            return new BinaryReader(new NetworkStream(sock, false));
        }

        /// <summary>
        /// Reads the next frame of the attached socket; null when none is attached or no frame
        /// starts within PollMilliseconds (a quiet server is no error).
        /// </summary>
        public byte[] ReadFrame()
        {
            BinaryReader reader;
            lock (_sync)
            {
                reader = _reader;
            }
            return reader == null || !WaitForData(reader, PollMilliseconds) ? null : ReadFrame(reader);
        }

        /// <summary>
        /// Waits up to milliseconds for the reader's socket to have data or to be closed, so the
        /// caller reads only then and the socket's receive timeout counts only inside a frame.
        /// </summary>
        public static bool WaitForData(BinaryReader reader, int milliseconds)
        {
            return !(reader.BaseStream is NetworkStream stream) || stream.Socket.Poll(milliseconds * 1000, SelectMode.SelectRead);
        }

        /// <summary>
        /// Blocks until a whole frame is read. Throws EndOfStreamException when the peer closes
        /// the connection, also in the middle of a frame, and InvalidDataException for a length
        /// below the header size.
        /// </summary>
        public static byte[] ReadFrame(BinaryReader reader)
        {
            byte[] header = new byte[HeaderSize];
            reader.BaseStream.ReadExactly(header, 0, HeaderSize);
            int length = header[0] | (header[1] << 8);
            if (length < HeaderSize)
            {
                throw new InvalidDataException("Frame length " + length + " is below the header size.");
            }

            byte[] frame = new byte[length];
            header.CopyTo(frame, 0);
            reader.BaseStream.ReadExactly(frame, HeaderSize, length - HeaderSize);
            return frame;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _held = false;
                _reader?.Dispose();
                _reader = null;
            }
        }
    }
}
