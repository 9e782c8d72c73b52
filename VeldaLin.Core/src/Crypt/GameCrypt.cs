/*
 * Cipher of the game-server stage: a keyed rolling XOR stream over frame bodies of any length.
 * The game server answers ProtocolVersion with KeyPacket, whose key is set here with SetKey on
 * both ends; until then data passes through unchanged (ProtocolVersion and KeyPacket travel in
 * the clear). Each direction keeps its own stream position, so the client's Encrypt lines up with
 * the server's Decrypt and the other way round. Callers pass the body of a frame (offset 2).
 */
namespace VeldaLin.Crypt
{
    public class GameCrypt
    {
        private readonly object _sync = new object();
        private byte[] _key;
        private long _encryptPosition;
        private long _decryptPosition;

        public GameCrypt()
        {
        }

        /// <summary>Sets the key and restarts both streams at position 0.</summary>
        public void SetKey(byte[] key)
        {
            lock (_sync)
            {
                _key = key == null || key.Length == 0 ? null : (byte[])key.Clone();
                _encryptPosition = 0;
                _decryptPosition = 0;
            }
        }

        public void Encrypt(byte[] data, int offset, int length)
        {
            lock (_sync)
            {
                Apply(data, offset, length, ref _encryptPosition);
            }
        }

        public void Decrypt(byte[] data, int offset, int length)
        {
            lock (_sync)
            {
                Apply(data, offset, length, ref _decryptPosition);
            }
        }

        /// <summary>
        /// Byte n of a stream is XORed with key[n % keyLength] plus the number of whole key turns
        /// before it, so the stream does not repeat with the key's period.
        /// </summary>
        private void Apply(byte[] data, int offset, int length, ref long position)
        {
            if (_key == null)
            {
                return;
            }

            for (int i = offset; i < offset + length; i++)
            {
                data[i] ^= (byte)(_key[position % _key.Length] + position / _key.Length);
                position++;
            }
        }
    }
}
