/*
 * The packet tables of the packet debugger: for each stage (login server, game server) and
 * direction (Server = received, Client = sent) the packets the program speaks, by opcode as two
 * upper-case hex digits, with their name (Label) and field layout (Format), as Opcodes lays them
 * out. Format letters: C u8, H u16, D i32, Q i64, S UTF-16LE text with its 0 char, B u16 length
 * then the bytes. A list (servers, characters) has no repeat letter: its format shows the count
 * and the first entry. A packet without fields has no Format.
 */
using System.Collections.Generic;
using VeldaLin.Network;

namespace VeldaLin
{
    public static class Vars
    {
        private const string Character = "S(Name)D(ObjectId)D(Race)D(ClassId)D(Sex)D(Level)";

        public static Dictionary<string, PacketInfo> PacketsLSServer { get; } = Table(
            (Opcodes.Init, "Init", "B(SessionKey)"),
            (Opcodes.LoginFail, "LoginFail", "D(Reason)"),
            (Opcodes.LoginOk, "LoginOk", null),
            (Opcodes.ServerList, "ServerList", "C(Count)C(ServerId)S(Ip)D(Port)"),
            (Opcodes.PlayOk, "PlayOk", "D(PlayKey)"),
            (Opcodes.PlayFail, "PlayFail", "D(Reason)"));

        public static Dictionary<string, PacketInfo> PacketsLSClient { get; } = Table(
            (Opcodes.RequestAuthLogin, "RequestAuthLogin", "S(User)S(Password)"),
            (Opcodes.RequestServerList, "RequestServerList", null),
            (Opcodes.RequestServerLogin, "RequestServerLogin", "C(ServerId)"));

        public static Dictionary<string, PacketInfo> PacketsGSServer { get; } = Table(
            (Opcodes.KeyPacket, "KeyPacket", "B(GameKey)"),
            (Opcodes.AuthLoginFail, "AuthLoginFail", "D(Reason)"),
            (Opcodes.CharSelectInfo, "CharSelectInfo", "C(Count)" + Character),
            (Opcodes.NewCharacterSuccess, "NewCharacterSuccess", null),
            (Opcodes.CharCreateOk, "CharCreateOk", null),
            (Opcodes.CharCreateFail, "CharCreateFail", "D(Reason)"),
            (Opcodes.CharSelected, "CharSelected", Character),
            (Opcodes.UserInfo, "UserInfo", Character),
            (Opcodes.LogoutOk, "LogoutOk", null),
            (Opcodes.FriendInvite, "FriendInvite", "S(Requester)"),
            (Opcodes.ItemAuctionInfo, "ItemAuctionInfo", "Q(StartingBid)Q(StartSeconds)D(ItemId)D(Enchant)S(Name)S(Icon)S(Description)"));

        public static Dictionary<string, PacketInfo> PacketsGSClient { get; } = Table(
            (Opcodes.ProtocolVersion, "ProtocolVersion", "D(Version)B(Guard)"),
            (Opcodes.AuthLogin, "AuthLogin", "S(User)D(PlayKey)"),
            (Opcodes.NewCharacter, "NewCharacter", null),
            (Opcodes.CharacterCreate, "CharacterCreate",
                "S(Name)D(Race)D(ClassId)D(Sex)D(Int)D(Str)D(Con)D(Men)D(Dex)D(Wit)D(HairStyle)D(HairColor)D(Face)"),
            (Opcodes.CharacterSelect, "CharacterSelect", "D(Slot)"),
            (Opcodes.EnterWorld, "EnterWorld", null),
            (Opcodes.Logout, "Logout", null),
            (Opcodes.RequestAnswerFriendInvite, "RequestAnswerFriendInvite", "D(Answer)"),
            (Opcodes.RequestAutoSoulShot, "RequestAutoSoulShot", "D(ItemId)D(On)"),
            (Opcodes.RequestJoinParty, "RequestJoinParty", "S(Name)"));

        private static Dictionary<string, PacketInfo> Table(params (byte Opcode, string Label, string Format)[] packets)
        {
            var table = new Dictionary<string, PacketInfo>();
            foreach (var packet in packets)
                table[packet.Opcode.ToString("X2")] = new PacketInfo { Label = packet.Label, Format = packet.Format };
            return table;
        }
    }
}
