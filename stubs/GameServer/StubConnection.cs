/*
 * Part of the stand-in for the game's servers (GameServer.cs): one accepted client socket. It
 * reads frames, deciphers them with the stage's cipher, records their bodies and hands them to the
 * server; Send frames, pads (login stage), enciphers and writes a body. A test can send any packet
 * with Send and cut the connection with Drop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using VeldaLin.Crypt;
using VeldaLin.Network;

namespace VeldaLin.Stubs
{
    public sealed class StubConnection
    {
        private readonly object _sync;
        private readonly Socket _socket;
        private readonly NetworkStream _stream;
        private readonly List<byte[]> _received = new List<byte[]>();

        internal StubConnection(object sync, Socket socket, bool isGame, byte[] initialLoginKey)
        {
            _sync = sync;
            _socket = socket;
            _stream = new NetworkStream(socket, true);
            IsGame = isGame;
            LoginCrypt = isGame ? null : new LoginCrypt(initialLoginKey);
            GameCrypt = isGame ? new GameCrypt() : null;
        }

        public bool IsGame { get; }

        /// <summary>The account this connection has authenticated, or null.</summary>
        public string User { get; internal set; }

        internal StubCharacter Selected { get; set; }

        internal LoginCrypt LoginCrypt { get; }

        internal GameCrypt GameCrypt { get; }

        /// <summary>Bodies received so far, deciphered, opcode first.</summary>
        public IReadOnlyList<byte[]> Received
        {
            get { lock (_sync) { return _received.ToList(); } }
        }

        public IReadOnlyList<byte> Opcodes
        {
            get { lock (_sync) { return _received.Select(b => b[0]).ToList(); } }
        }

        public void Send(byte[] body)
        {
            if (!IsGame && body.Length % LoginCrypt.BlockSize != 0)
            {
                Array.Resize(ref body, (body.Length / LoginCrypt.BlockSize + 1) * LoginCrypt.BlockSize);
            }

            byte[] frame = new byte[body.Length + 2];
            frame[0] = (byte)frame.Length;
            frame[1] = (byte)(frame.Length >> 8);
            body.CopyTo(frame, 2);
            lock (_stream)
            {
                LoginCrypt?.Encrypt(frame, 2, body.Length);
                GameCrypt?.Encrypt(frame, 2, body.Length);
                _stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>Closes the socket, as a server dropping the client does.</summary>
        public void Drop()
        {
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // Already closed.
            }
            _socket.Close();
        }

        internal void Run(Action<StubConnection, byte[]> handle)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(_stream))
                {
                    while (true)
                    {
                        byte[] frame = SocketPacketTransport.ReadFrame(reader);
                        LoginCrypt?.Decrypt(frame, 2, frame.Length - 2);
                        GameCrypt?.Decrypt(frame, 2, frame.Length - 2);
                        byte[] body = frame.Skip(2).ToArray();
                        if (body.Length == 0)
                        {
                            continue;
                        }
                        lock (_sync)
                        {
                            _received.Add(body);
                            Monitor.PulseAll(_sync);
                        }
                        handle(this, body);
                    }
                }
            }
            catch (Exception)
            {
                // The client closed, the test dropped the connection or the server stopped.
                Drop();
            }
        }
    }
}
