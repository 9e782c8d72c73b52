/*
 * The per-account state behind IAccountContext: identity, an event bus of its own, options,
 * connection and sender, the UI thread if the account has one, state flags, timers and the
 * party-invite tasks. Logout is a manual logout: no reconnect follows it, and the connection tears
 * the session down and publishes AccountLoggedOut. The combat members only set the state and the
 * timer that the rest of the program reads; there is no combat engine behind timerCombat.
 * ProcessInternalClientCommands runs the program's own commands (/startcombat, /target name).
 * Initialize gives the account its Connect, its NetworkSend, a socket transport and a bot-to-bot
 * mailbox, and makes the reconnect timer start a login; StartPacketThreads starts the sender,
 * reader and mailbox threads (PacketThreads) unless they run, StopThreads stops them. The game
 * client hook (IG mode) is a host this program does not have, so StartHook refuses.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using VeldaLin.Core.Threads;
using VeldaLin.Crypt;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Services;

namespace VeldaLin
{
    public class AccountRuntime : IAccountContext, IDisposable
    {
        private readonly object _threadsLock = new object();
        private PacketThreads _packetThreads;
        private BroadcastMailbox _mailbox;

        public AccountRuntime()
        {
            FriendService = new FriendService(this);
        }

        public string UniqueId { get; set; } = Guid.NewGuid().ToString("N");
        public string ConfigPath { get; set; }
        public string TenantId { get; set; }
        public string LoginName => options?.LoginName;
        public bool IsDisposed { get; private set; }

        public IEventBus EventBus { get; } = new EventBus();
        public OptionModel options { get; set; }
        public INetworkConnect Connection { get; set; }
        public INetworkSend Send { get; set; }
        public IFriendService FriendService { get; }
        /// <summary>Null for an account without a user interface.</summary>
        public IUiThread UiThread { get; set; }

        public bool isInGame { get; set; }
        public bool isGSConnected { get; set; }
        public bool isInCharacterCreation { get; set; }
        public bool isEnabled { get; set; }
        public bool isInCombat { get; set; }
        public bool isAttacking { get; set; }
        public bool isInParty { get; set; }
        public bool isPartyLeader { get; set; }
        public bool isWaitingPl { get; set; }
        public bool isLoginManual { get; set; }
        public bool isLogutManual { get; set; }

        /// <summary>The login and reconnect timers fire once each time they are started.</summary>
        public Timer timerLogin { get; } = new Timer { AutoReset = false };
        public Timer timerReconnect { get; } = new Timer { AutoReset = false };
        public Timer timerCombat { get; } = new Timer();
        public Timer timerFollow { get; } = new Timer();

        public AccountConnectionMode ConnectionMode { get; set; }
        public SocketPacketTransport Transport { get; set; }
        public Socket lsSock { get; set; }
        public Socket gsSock { get; set; }
        public BinaryReader binReader { get; set; }
        public BinaryWriter binWriter { get; set; }
        public LoginCrypt LoginCrypt { get; set; } = new LoginCrypt();
        public GameCrypt GameCrypt { get; set; } = new GameCrypt();
        public ProtocolProfile ProtocolProfile { get; set; } = new ProtocolProfile();
        public Session Session { get; set; }
        public bool IsLoginServerStage { get; set; } = true;
        public long TotalBytesReceived { get; set; }
        public long TotalBytesSent { get; set; }
        public SendQueue sendQueue { get; } = new SendQueue();
        /// <summary>Null: Core carries out no skill itself.</summary>
        public ISyntheticSkills SyntheticSkills { get; set; }

        public L2User User { get; } = new L2User();
        public L2Entity targetCrt { get; set; }
        public string lastBBSHtml { get; set; }
        public string lastNPCHtml { get; set; }
        public string tradePartnerName { get; set; }
        public CombatState combat { get; } = new CombatState();
        public MapState map { get; } = new MapState();
        public PetState pet { get; } = new PetState();

        public SafeList<GameServerEntry> ServersList { get; } = new SafeList<GameServerEntry>();
        public L2EntityCollection<L2Entity> CharactersList { get; } = new L2EntityCollection<L2Entity>();
        /// <summary>The characters of the other bots, from their BotObject packets.</summary>
        public L2EntityCollection<L2Entity> BotsList { get; } = new L2EntityCollection<L2Entity>();
        public L2EntityCollection<L2Item> Inventory { get; } = new L2EntityCollection<L2Item>();
        public L2EntityCollection<L2Item> PetInventory { get; } = new L2EntityCollection<L2Item>();
        public L2EntityCollection<L2Skill> SkillsList { get; } = new L2EntityCollection<L2Skill>();
        /// <summary>The members of the account's party (by name).</summary>
        public L2EntityCollection<L2Entity> PartyList { get; } = new L2EntityCollection<L2Entity>();
        public L2EntityCollection<L2Entity> MultiParty { get; } = new L2EntityCollection<L2Entity>();
        public L2PetCollection PetList { get; } = new L2PetCollection();
        public L2EntityCollection<L2Entity> CreaturesList { get; } = new L2EntityCollection<L2Entity>();
        public L2EntityCollection<L2Entity> DroppedItemsList { get; } = new L2EntityCollection<L2Entity>();
        public L2EntityCollection<L2Entity> CombatAtkersList { get; } = new L2EntityCollection<L2Entity>();
        public L2EntityCollection<L2Entity> CombatBlackList { get; } = new L2EntityCollection<L2Entity>();
        public L2EntityCollection<L2Item> BuyList { get; } = new L2EntityCollection<L2Item>();
        public L2EntityCollection<L2Item> PrivateStoreList { get; } = new L2EntityCollection<L2Item>();
        public L2EntityCollection<L2Item> PublishedItemCache { get; } = new L2EntityCollection<L2Item>();
        public SafeList<object> MailList { get; } = new SafeList<object>();
        public SafeList<object> SentMailList { get; } = new SafeList<object>();
        public SafeList<object> ItemRequestList { get; } = new SafeList<object>();
        public SafeList<object> MRequestList { get; } = new SafeList<object>();
        public SafeList<object> PRequestList { get; } = new SafeList<object>();
        public FriendRequestList FRequestList { get; } = new FriendRequestList();
        /// <summary>Map objects by object id.</summary>
        public ConcurrentDictionary<int, object> CreaturesSpatial { get; } = new ConcurrentDictionary<int, object>();
        public ConcurrentDictionary<int, object> DroppedItemsSpatial { get; } = new ConcurrentDictionary<int, object>();
        public ConcurrentDictionary<int, object> MapObjectsList { get; } = new ConcurrentDictionary<int, object>();
        public ConcurrentDictionary<int, object> MovingObjectsList { get; } = new ConcurrentDictionary<int, object>();

        public ITasksSendPartyDictionary TasksSendPartyList { get; } = new TasksSendPartyDictionary();

        public bool HasLoginCredentials => !string.IsNullOrEmpty(LoginName) && !string.IsNullOrEmpty(DecryptedPassword);
        /// <summary>The password as the options hold it, in plain text.</summary>
        public string DecryptedPassword => options?.Password;

        /// <summary>
        /// Gives the account its connection and sender. The reconnect timer, when Connect starts
        /// it, logs in again as an automatic login (so the retry count goes on).
        /// </summary>
        public virtual void Initialize()
        {
            Connect connect = new Connect(this);
            Connection = connect;
            Send = new NetworkSend(connect);
            Transport = new SocketPacketTransport();
            _mailbox = BroadcastHub.Register(this);
            timerReconnect.Elapsed += (sender, e) =>
            {
                isLoginManual = false;
                Connection.LSLogin(LoginName, DecryptedPassword);
            };
        }

        public void StartPacketThreads()
        {
            lock (_threadsLock)
            {
                if (IsDisposed || (_packetThreads != null && !_packetThreads.IsStopped))
                    return;
                _packetThreads = new PacketThreads(this, _mailbox);
                _packetThreads.Start();
            }
        }

        /// <summary>Core has no helper threads of its own; the program's account adds them.</summary>
        public virtual void StartHelperThreads()
        {
        }

        public void StopThreads()
        {
            lock (_threadsLock)
            {
                _packetThreads?.Stop();
                _packetThreads = null;
            }
        }

        public void StartHook(string username, string password)
        {
            throw new NotSupportedException("The game client hook is not available.");
        }

        /// <summary>The machine's identity for a server that asks for one: SHA-256 of the prefix and the machine name.</summary>
        public byte[] GetServerMachineGuard(string prefix)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(prefix + ":" + Environment.MachineName));
        }

        public void ClearTargetInfo()
        {
            targetCrt = null;
            combat.ResetBothTargets();
        }

        public object CreateThreadSendParty(string name)
        {
            return new ThreadSendParty(this, name);
        }

        public bool HasPartyMember(string name)
        {
            return PartyList.ContainsName(name);
        }

        /// <summary>
        /// Runs the action before returning: through the UI thread when there is one, else on the
        /// calling thread.
        /// </summary>
        public void InvokeOnUiThread(Action action)
        {
            if (UiThread == null)
                action();
            else
                UiThread.Invoke(action);
        }

        public void StartCombat()
        {
            isInCombat = true;
            timerCombat.Start();
        }

        public void StopCombat()
        {
            isInCombat = false;
            timerCombat.Stop();
        }

        /// <summary>Enables or disables the bot; disabling also stops combat.</summary>
        public void SwitchBotState(bool enabled)
        {
            isEnabled = enabled;
            if (!enabled)
                StopCombat();
        }

        /// <summary>
        /// Runs one of the program's own commands: "/startcombat" starts combat, "/target name"
        /// makes the creature of that name in sight the target. Any other command, and a name not
        /// in sight, is refused with an exception that says so.
        /// </summary>
        public void ProcessInternalClientCommands(string command)
        {
            string text = (command ?? string.Empty).Trim();
            int space = text.IndexOf(' ');
            string verb = space < 0 ? text : text.Substring(0, space);
            string name = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
            if (string.Equals(verb, "/startcombat", StringComparison.OrdinalIgnoreCase) && name.Length == 0)
            {
                StartCombat();
                return;
            }
            if (!string.Equals(verb, "/target", StringComparison.OrdinalIgnoreCase) || name.Length == 0)
                throw new ArgumentException("Unknown command: " + text);
            L2Entity target = CreaturesList.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            targetCrt = target ?? throw new InvalidOperationException("No creature named '" + name + "' is in sight.");
        }

        public void Logout()
        {
            isLogutManual = true;
            timerReconnect.Stop();
            Connection?.OnLogout();
        }

        /// <summary>
        /// Runs once: stops the party-invite tasks and the packet threads, leaves the bot-to-bot
        /// hub, disposes the connection and the timers.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            TasksSendPartyList.Clear();
            StopThreads();
            BroadcastHub.Unregister(_mailbox);
            (Connection as IDisposable)?.Dispose();
            timerLogin.Dispose();
            timerReconnect.Dispose();
            timerCombat.Dispose();
            timerFollow.Dispose();
        }
    }
}
