/*
 * One account as the rest of the program sees it: identity, the account's own event bus, options
 * and connection, the state flags and timers the connection and services read and write, and the
 * few actions they call. Then the session: sockets, reader and writer, ciphers, stage and byte
 * counts that Connect and the packet threads share, the character (User), the session's lists
 * (cleared when a session ends), and the combat, map and pet state. AccountRuntime is the
 * implementation; the WPF program's AccountContext derives from it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using VeldaLin.Crypt;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Services;

namespace VeldaLin
{
    public interface IAccountContext
    {
        string UniqueId { get; }
        string ConfigPath { get; }
        string LoginName { get; }
        string TenantId { get; }
        bool IsDisposed { get; }

        IEventBus EventBus { get; }
        OptionModel options { get; }
        INetworkConnect Connection { get; }
        INetworkSend Send { get; }
        IFriendService FriendService { get; }

        bool isInGame { get; set; }
        bool isGSConnected { get; set; }
        /// <summary>True while the game server waits for a new character (no character to choose).</summary>
        bool isInCharacterCreation { get; set; }
        bool isEnabled { get; set; }
        bool isInCombat { get; set; }
        bool isAttacking { get; set; }
        bool isInParty { get; set; }
        bool isPartyLeader { get; set; }
        bool isWaitingPl { get; set; }
        bool isLoginManual { get; set; }
        bool isLogutManual { get; set; }

        System.Timers.Timer timerLogin { get; }
        System.Timers.Timer timerReconnect { get; }
        System.Timers.Timer timerCombat { get; }
        System.Timers.Timer timerFollow { get; }

        AccountConnectionMode ConnectionMode { get; set; }
        SocketPacketTransport Transport { get; set; }
        Socket lsSock { get; set; }
        Socket gsSock { get; set; }
        BinaryReader binReader { get; set; }
        BinaryWriter binWriter { get; set; }
        LoginCrypt LoginCrypt { get; set; }
        GameCrypt GameCrypt { get; set; }
        ProtocolProfile ProtocolProfile { get; set; }
        Session Session { get; set; }
        bool IsLoginServerStage { get; set; }
        long TotalBytesReceived { get; set; }
        long TotalBytesSent { get; set; }
        SendQueue sendQueue { get; }
        ISyntheticSkills SyntheticSkills { get; }

        L2User User { get; }
        L2Entity targetCrt { get; set; }
        string lastBBSHtml { get; set; }
        string lastNPCHtml { get; set; }
        string tradePartnerName { get; set; }
        CombatState combat { get; }
        MapState map { get; }
        PetState pet { get; }

        SafeList<GameServerEntry> ServersList { get; }
        L2EntityCollection<L2Entity> CharactersList { get; }
        L2EntityCollection<L2Entity> BotsList { get; }
        L2EntityCollection<L2Item> Inventory { get; }
        L2EntityCollection<L2Item> PetInventory { get; }
        L2EntityCollection<L2Skill> SkillsList { get; }
        L2EntityCollection<L2Entity> PartyList { get; }
        L2EntityCollection<L2Entity> MultiParty { get; }
        L2PetCollection PetList { get; }
        L2EntityCollection<L2Entity> CreaturesList { get; }
        L2EntityCollection<L2Entity> DroppedItemsList { get; }
        L2EntityCollection<L2Entity> CombatAtkersList { get; }
        L2EntityCollection<L2Entity> CombatBlackList { get; }
        L2EntityCollection<L2Item> BuyList { get; }
        L2EntityCollection<L2Item> PrivateStoreList { get; }
        L2EntityCollection<L2Item> PublishedItemCache { get; }
        SafeList<object> MailList { get; }
        SafeList<object> SentMailList { get; }
        SafeList<object> ItemRequestList { get; }
        SafeList<object> MRequestList { get; }
        SafeList<object> PRequestList { get; }
        FriendRequestList FRequestList { get; }
        ConcurrentDictionary<int, object> CreaturesSpatial { get; }
        ConcurrentDictionary<int, object> DroppedItemsSpatial { get; }
        ConcurrentDictionary<int, object> MapObjectsList { get; }
        ConcurrentDictionary<int, object> MovingObjectsList { get; }

        ITasksSendPartyDictionary TasksSendPartyList { get; }
        object CreateThreadSendParty(string name);
        bool HasPartyMember(string name);

        void InvokeOnUiThread(Action action);
        void StartCombat();
        void StartHook(string username, string password);
        byte[] GetServerMachineGuard(string prefix);
        void StartPacketThreads();
        void StartHelperThreads();
        void StopThreads();
        void ClearTargetInfo();
    }
}
