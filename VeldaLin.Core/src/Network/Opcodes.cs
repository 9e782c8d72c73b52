/*
 * The login sequence on the wire, shared by the client's packet handlers and stubs/GameServer.
 *
 * Every frame is [u16 little-endian length, counting these 2 bytes][opcode][fields]; the opcode is
 * Data[2]. Fields (PacketWriter/PacketReader): C = u8, H = u16 LE, D = i32 LE, S = UTF-16LE text
 * ended by a 0 char, B = H length then that many bytes. A character record is
 * S name, D objectId, D race, D classId, D sex, D level.
 *
 * Login stage (LoginCrypt: bodies padded to 8-byte blocks, Blowfish):
 *   server speaks first: Init(B sessionKey), enciphered with the preset's initial key; both ends
 *     then switch to the session key
 *   client RequestAuthLogin(S user, S password) -> LoginOk | LoginFail(D reason)
 *   client RequestServerList -> ServerList(C count, count x [C id, S ip, D port])
 *   client RequestServerLogin(C serverId) -> PlayOk(D playKey) | PlayFail(D reason)
 * Game stage (the client connects to the chosen server; GameCrypt):
 *   client ProtocolVersion(D version, B guard) -> KeyPacket(B gameKey); both in the clear, then
 *     both ends key their GameCrypt with gameKey
 *   client AuthLogin(S user, D playKey) -> CharSelectInfo(C count, count x character)
 *     | AuthLoginFail(D reason)
 *   no character: client NewCharacter -> NewCharacterSuccess;
 *     client CharacterCreate(S name, D race, D classId, D sex, 9 x D)
 *     -> CharCreateOk + CharSelectInfo | CharCreateFail(D reason)
 *   client CharacterSelect(D slot) -> CharSelected(character)
 *   client EnterWorld -> UserInfo(character): the account is in the world
 *   in the world: server FriendInvite(S requester); client RequestAnswerFriendInvite(D answer),
 *     RequestAutoSoulShot(D itemId, D on), RequestJoinParty(S name); server ItemAuctionInfo
 *     (Q startingBid, Q startSeconds (0 = not scheduled), D itemId, D enchant, S name, S icon,
 *     S description), the item auction's next lot; Q = i64 LE
 *   client Logout -> LogoutOk; either end may close the socket at any time
 * Bot-to-bot frames (BRParser) use 0xA0-0xA3.
 */
namespace VeldaLin.Network
{
    public static class Opcodes
    {
        // Login stage, server to client.
        public const byte Init = 0x00;
        public const byte LoginFail = 0x01;
        public const byte LoginOk = 0x02;
        public const byte ServerList = 0x03;
        public const byte PlayOk = 0x04;
        public const byte PlayFail = 0x05;

        // Login stage, client to server.
        public const byte RequestAuthLogin = 0x10;
        public const byte RequestServerList = 0x11;
        public const byte RequestServerLogin = 0x12;

        // Game stage, client to server.
        public const byte ProtocolVersion = 0x20;
        public const byte AuthLogin = 0x21;
        public const byte NewCharacter = 0x22;
        public const byte CharacterCreate = 0x23;
        public const byte CharacterSelect = 0x24;
        public const byte EnterWorld = 0x25;
        public const byte Logout = 0x26;
        public const byte RequestAnswerFriendInvite = 0x27;
        public const byte RequestAutoSoulShot = 0x28;
        public const byte RequestJoinParty = 0x29;

        // Game stage, server to client.
        public const byte KeyPacket = 0x40;
        public const byte AuthLoginFail = 0x41;
        public const byte CharSelectInfo = 0x42;
        public const byte NewCharacterSuccess = 0x43;
        public const byte CharCreateOk = 0x44;
        public const byte CharCreateFail = 0x45;
        public const byte CharSelected = 0x46;
        public const byte UserInfo = 0x47;
        public const byte LogoutOk = 0x48;
        public const byte FriendInvite = 0x49;
        public const byte ItemAuctionInfo = 0x4A;

        // Reasons of LoginFail, PlayFail, AuthLoginFail and CharCreateFail.
        public const int ReasonWrongCredentials = 1;
        public const int ReasonNotAuthorized = 2;
        public const int ReasonNameRefused = 3;
    }
}
