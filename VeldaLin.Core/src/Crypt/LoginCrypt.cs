/*
 * Cipher of the login-server stage. Frame bodies of this stage are padded to a multiple of 8
 * bytes (Connect.SendPkt) and are enciphered block by block with Blowfish. The key starts as the
 * preset's initial login key; the login server's first packet (Init) carries a session key that
 * replaces it through SetKey for everything after that packet, in both directions. A LoginCrypt
 * made without a key passes data through unchanged. The header of a frame is never enciphered:
 * callers pass the body (offset 2).
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace VeldaLin.Crypt
{
    public class LoginCrypt
    {
        public const int BlockSize = 8;

        // The sender and the reader thread use the cipher at the same time, and the reader swaps
        // the key, so each direction has its own engine and every use takes the lock.
        private readonly object _sync = new object();
        private BlowfishEngine _encryptor;
        private BlowfishEngine _decryptor;

        public LoginCrypt()
        {
        }

        public LoginCrypt(byte[] initialKey)
        {
            SetKey(initialKey);
        }

        /// <summary>
        /// Replaces the key; used with the session key from the login server's Init packet. A null
        /// or empty key turns the cipher off.
        /// </summary>
        public void SetKey(byte[] key)
        {
            lock (_sync)
            {
                if (key == null || key.Length == 0)
                {
                    _encryptor = null;
                    _decryptor = null;
                    return;
                }

                _encryptor = new BlowfishEngine();
                _encryptor.Init(true, new KeyParameter(key));
                _decryptor = new BlowfishEngine();
                _decryptor.Init(false, new KeyParameter(key));
            }
        }

        public void Encrypt(byte[] data, int offset, int length)
        {
            Process(true, data, offset, length);
        }

        public void Decrypt(byte[] data, int offset, int length)
        {
            Process(false, data, offset, length);
        }

        /// <summary>Works in place; the length must be a whole number of 8-byte blocks.</summary>
        private void Process(bool encrypt, byte[] data, int offset, int length)
        {
            if (length % BlockSize != 0)
            {
                throw new ArgumentException("Login-stage data must be a multiple of " + BlockSize + " bytes, got " + length + ".", nameof(length));
            }

            lock (_sync)
            {
                BlowfishEngine engine = encrypt ? _encryptor : _decryptor;
                if (engine == null)
                {
                    return;
                }

                for (int i = offset; i < offset + length; i += BlockSize)
                {
                    engine.ProcessBlock(data, i, data, i);
                }
            }
        }
    }
}
