/*
 * What the client tells the game server in ProtocolVersion: the protocol version number of the
 * chosen server preset and the machine guard bytes the preset asks for (null when it asks for
 * none). Made by ServerConnectionPreset.CreateProtocolProfile for each login attempt.
 */
namespace VeldaLin.Network
{
    public class ProtocolProfile
    {
        public const int DefaultVersion = 1;

        public ProtocolProfile()
        {
        }

        public int Version { get; set; } = DefaultVersion;

        public byte[] Guard { get; set; }
    }
}
