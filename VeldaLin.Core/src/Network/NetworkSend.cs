/*
 * The account's INetworkSend: each method builds its packet body with PacketWriter as Opcodes
 * lays it out and hands it to Connect.SendPkt, which frames it (padding login-stage bodies) and
 * queues it for the sender thread.
 */
namespace VeldaLin.Network
{
    /// <summary>
    /// Each method only builds a body and hands it to Connect.SendPkt, so a call returns before
    /// anything reaches the socket, and no method here checks which stage the account is in.
    /// </summary>
    public class NetworkSend : INetworkSend
    {
        private readonly Connect _connect;

        public NetworkSend(Connect connect)
        {
            _connect = connect;
        }

        public void RequestAuthLogin(string username, string password)
        {
            Send(new PacketWriter(Opcodes.RequestAuthLogin).WriteS(username).WriteS(password));
        }

        public void RequestServerList()
        {
            Send(new PacketWriter(Opcodes.RequestServerList));
        }

        public void RequestServerLogin(int serverId)
        {
            Send(new PacketWriter(Opcodes.RequestServerLogin).WriteC(serverId));
        }

        public void ProtocolVersion()
        {
            // Without a profile on the context, the Version and Guard of a newly constructed
            // ProtocolProfile are sent, so this first game-socket packet always goes out.
            ProtocolProfile profile = _connect.context.ProtocolProfile ?? new ProtocolProfile();
            Send(new PacketWriter(Opcodes.ProtocolVersion).WriteD(profile.Version).WriteB(profile.Guard));
        }

        public void AuthLogin(string username, int playKey)
        {
            Send(new PacketWriter(Opcodes.AuthLogin).WriteS(username).WriteD(playKey));
        }

        public void NewCharacter()
        {
            Send(new PacketWriter(Opcodes.NewCharacter));
        }

        public void CharacterCreate(string name, int race, int classId, int sex, int intel, int str, int con, int men, int dex, int wit, int hairStyle, int hairColor, int face)
        {
            // The server reads these D fields by position: name, race, classId, sex, then the nine
            // ints in exactly this order.
            Send(new PacketWriter(Opcodes.CharacterCreate).WriteS(name).WriteD(race).WriteD(classId).WriteD(sex)
                .WriteD(intel).WriteD(str).WriteD(con).WriteD(men).WriteD(dex).WriteD(wit).WriteD(hairStyle).WriteD(hairColor).WriteD(face));
        }

        public void CharacterSelect(int slot)
        {
            Send(new PacketWriter(Opcodes.CharacterSelect).WriteD(slot));
        }

        public void EnterWorld()
        {
            Send(new PacketWriter(Opcodes.EnterWorld));
        }

        public void RequestAnswerFriendInvite(int answer, bool flag)
        {
            // The flag is the caller's and does not go on the wire.
            Send(new PacketWriter(Opcodes.RequestAnswerFriendInvite).WriteD(answer));
        }

        public void RequestAutoSoulShot(int itemId, int on)
        {
            Send(new PacketWriter(Opcodes.RequestAutoSoulShot).WriteD(itemId).WriteD(on));
        }

        public void RequestJoinParty(string name)
        {
            Send(new PacketWriter(Opcodes.RequestJoinParty).WriteS(name));
        }

        private void Send(PacketWriter body)
        {
            // Packet.Create with incoming false yields an OutgoingPacket whose IsLoginServerPacket
            // stays null, so the sender thread picks LoginCrypt or GameCrypt from the account's
            // stage at the moment it takes the packet.
            _connect.SendPkt(Packet.Create(body.ToArray(), false));
        }
    }
}
