/*
 * Puts accounts through AccountService against a local GameServer over loopback, from the login
 * server through the game server into the world. It covers rejected and unreachable logins, the
 * reconnect timer, the choice between the characters on the list, dropped game connections, friend
 * and party invites, and bot messages through BroadcastHub. Each test loads its accounts through
 * Load, whose host aims them at a given login port, and waits on asynchronous effects by polling
 * with Until. Static switches that other code reads, ThreadManager.SharedNetworkWorkers and
 * BroadcastHub.NetworkBroadcastAddress, are set only inside try blocks and put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VeldaLin.Core.Coordinators;
using VeldaLin.Core.Threads;
using VeldaLin.Enums;
using VeldaLin.Events;
using VeldaLin.JavaScript;
using VeldaLin.Network;
using VeldaLin.Network.Packets.Bot;
using VeldaLin.Options;
using VeldaLin.Platform;
using VeldaLin.Stubs;
using VeldaLin.Tests.Accounts;
using Xunit;

namespace VeldaLin.Tests.Network
{
    // Accounts log in over loopback to the stand-in servers through AccountService, as the program joins them.
    [Collection("Logger")]
    public class NetworkJobTests
    {
        /// <summary>
        /// A single 20-second ceiling applies both to login calls and to every Until poll.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        private static async Task<(AccountService, AccountRuntime)> Load(int loginPort, Action<TestOptions> configure = null, EventBus bus = null)
        {
            var host = new TestHost
            {
                Network = o =>
                {
                    (o.LoginServerIP, o.LoginServerPort, o.AutoReconDelay) = ("127.0.0.1", loginPort, 1);
                    configure?.Invoke(o);
                }
            };
            // Every Load makes its own registry. A caller can pass a bus so it is able to
            // subscribe to service events before the account exists.
            var service = new AccountService(new AccountRegistry(), host, bus ?? new EventBus());
            return (service, await service.LoadAsync(null));
        }

        internal static async Task Until(Func<bool> condition)
        {
            // Checks the condition every 20 ms until it holds or the deadline passes. The final
            // assertion checks it once more, so a timeout fails the test, and a condition that
            // turns true right at the deadline still passes.
            for (var end = DateTime.UtcNow + Wait; !condition() && DateTime.UtcNow < end;)
                await Task.Delay(20);
            Assert.True(condition());
        }

        private static List<string> Chat(AccountRuntime account)
        {
            var lines = new List<string>();
            // Each chat event is stored as "sender:text", and the list is locked while it is
            // appended to.
            account.EventBus.Subscribe<ChatMessageReceived>(e => { lock (lines) lines.Add(e.Sender + ":" + e.Text); });
            return lines;
        }

        [Fact]
        public async Task AnAccountLogsInThroughTheLoginAndGameServerAndEntersTheWorld()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "pw", "Ayla");
            var (service, account) = await Load(server.LoginPort);

            var result = await service.LoginAsync(account.UniqueId, Wait);

            Assert.True(result.Succeeded, result.Failure + " " + result.Reason);
            Assert.Equal(AccountState.InGame, service.GetState(account.UniqueId));
            Assert.Equal(("Ayla", true, false), (account.User.Name, account.isGSConnected, account.IsLoginServerStage));
            // The login connection comes first in Connections, and the game connection second.
            Assert.Equal(new byte[] { Opcodes.RequestAuthLogin, Opcodes.RequestServerList, Opcodes.RequestServerLogin }, server.Connections[0].Opcodes);
            Assert.Equal(new byte[] { Opcodes.ProtocolVersion, Opcodes.AuthLogin, Opcodes.CharacterSelect, Opcodes.EnterWorld }, server.Connections[1].Opcodes);
            // Entering the world sends OnEnter to the account's scripts.
            Assert.Contains("OnEnter", ((TestOptions)account.options).Scripts.Notified);
            Assert.True(await service.CloseAsync(account.UniqueId));
        }

        [Fact]
        public async Task StartingAnAccountRunsItsEnabledScriptsUntilItIsStopped()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "pw", "Ayla");
            var (service, account) = await Load(server.LoginPort);
            var scripts = ((TestOptions)account.options).Scripts;
            scripts.AddSafe(new Script { Name = "on", IsEnabled = true, context = account, Source = "function OnEnter() { context.TenantId += 'on'; }" });
            scripts.AddSafe(new Script { Name = "off", context = account, Source = "function OnEnter() { context.TenantId += 'off'; }" });
            // The scripts append to TenantId, so it is emptied first. Afterwards its text shows
            // exactly which handlers ran.
            account.TenantId = "";

            Assert.True((await service.LoginAsync(account.UniqueId, Wait)).Succeeded);
            await Until(() => account.TenantId == "on");
            // Once the account is stopped, another OnEnter leaves TenantId at "on", so the enabled
            // script no longer runs.
            await service.StopAsync(account.UniqueId);
            ((IScriptsCollection)scripts).notify("OnEnter");
            Assert.Equal("on", account.TenantId);
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public async Task AWrongPasswordIsRefusedForGoodAndNobodyListeningIsRetriedUpToTheLimit()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "other");
            var (service, account) = await Load(server.LoginPort);
            var result = await service.LoginAsync(account.UniqueId, Wait);
            // The password on the server differs from the one the account sends, so the login is
            // rejected as not retryable.
            Assert.Equal((LoginFailureKind.Rejected, false), (result.Failure, result.Retryable));
            await Until(() => service.GetState(account.UniqueId) == AccountState.Recoverable);   // logged out, no retry
            Assert.False(account.timerReconnect.Enabled);
            await service.CloseAsync(account.UniqueId);

            // Binding to port 0 and stopping at once yields a free port where nothing listens.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            (service, account) = await Load(closedPort, o => o.AutoReconMaxTries = 1);
            int attempts = 0;
            account.EventBus.Subscribe<AccountConnecting>(e => attempts++);
            var chat = Chat(account);

            result = await service.LoginAsync(account.UniqueId, Wait);
            Assert.Equal((LoginFailureKind.Network, true), (result.Failure, result.Retryable));
            await Until(() => chat.Any(l => l.Contains("Reconectando (1)")));  // the timer is set
            Assert.InRange(account.timerReconnect.Interval, 1000, 2000);   // 1 s, plus up to 1 s of jitter
            // Two connect attempts mean the first login plus the one retry. The chat line
            // containing "esgotada" appears once the tries are used up.
            await Until(() => attempts == 2 && chat.Any(l => l.Contains("esgotada")));
            Assert.False(account.timerReconnect.Enabled);
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public async Task TheCharacterListDecidesBetweenSelectingAskingAndCreating()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "pw");
            var (service, account) = await Load(server.LoginPort);
            int loggedOut = 0;
            account.EventBus.Subscribe<AccountLoggedOut>(e => loggedOut++);
            using (UnattendedLogin.Attach(account))
            {
                // While UnattendedLogin is attached, an account with no characters fails with
                // NoCharacter and is not retried.
                var result = await service.LoginAsync(account.UniqueId, Wait);
                Assert.Equal((LoginFailureKind.NoCharacter, false), (result.Failure, result.Retryable));
                await Until(() => loggedOut == 1);                          // the rejection comes before the logout
            }

            // A person (here the test) creates one, as the create-character tool does; the new list selects it.
            account.EventBus.Subscribe<CharacterCreationRequested>(e =>
            {
                // The handler answers the creation request with the same packet pair that the
                // create-character tool sends.
                account.Send.NewCharacter();
                account.Send.CharacterCreate("Nova", 1, 2, 1, 40, 30, 43, 21, 11, 25, 0, 0, 0);
            });
            Assert.True((await service.LoginAsync(account.UniqueId, Wait)).Succeeded);
            var created = server.GetCharacters("hero").Single();
            Assert.Equal(("Nova", 1, 2, 1), (created.Name, created.Race, created.ClassId, created.Sex));
            // The new character list has one entry, and the account selects and enters with it.
            Assert.Equal("Nova", account.User.Name);
            await service.CloseAsync(account.UniqueId);

            server.AddAccount("duo", "pw", "Ayla", "Bryn");
            (service, account) = await Load(server.LoginPort, o => o.LoginName = "duo");
            loggedOut = 0;
            account.EventBus.Subscribe<AccountLoggedOut>(e => loggedOut++);
            using (UnattendedLogin.Attach(account))
            {
                // With two characters and no CharacterName set, the login stops with
                // CharacterSelectionRequired.
                Assert.Equal(LoginFailureKind.CharacterSelectionRequired, (await service.LoginAsync(account.UniqueId, Wait)).Failure);
                await Until(() => loggedOut == 1);
            }
            // The lower-case "bryn" still selects the character called Bryn.
            account.options.CharacterName = "bryn";
            Assert.True((await service.LoginAsync(account.UniqueId, Wait)).Succeeded);
            Assert.Equal(new[] { "Ayla", "Bryn" }, account.CharactersList.Select(c => c.Name));
            Assert.Equal("Bryn", account.User.Name);
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public async Task ADroppedGameConnectionReconnectsWhenTheTimerFires()
        {
            ThreadManager.SharedNetworkWorkers = true;                      // here the transport reads the sockets
            try { await DropAndReconnect(); }
            finally { ThreadManager.SharedNetworkWorkers = false; }
        }

        private static async Task DropAndReconnect()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "pw", "Ayla");
            var bus = new EventBus();
            var (service, account) = await Load(server.LoginPort, null, bus);
            var states = new List<AccountState>();
            // This is the bus given to Load, so the test sees the service-level state changes,
            // including Reconnecting.
            bus.Subscribe<AccountStateChanged>(e => { lock (states) states.Add(e.To); });
            int loggedOut = 0;
            account.EventBus.Subscribe<AccountLoggedOut>(e => loggedOut++);
            Assert.True((await service.LoginAsync(account.UniqueId, Wait)).Succeeded);

            // Dropping the game connection from the server side makes the account log out and then
            // reconnect.
            server.Connections.Last(c => c.IsGame).Drop();

            await Until(() => loggedOut == 1 && states.Contains(AccountState.Reconnecting));
            // Reconnecting opens a second game connection and brings the account back into the
            // game with the same character.
            await Until(() => server.Connections.Count(c => c.IsGame) == 2 && service.GetState(account.UniqueId) == AccountState.InGame);
            Assert.Equal("Ayla", account.User.Name);
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public async Task AFriendInviteIsAnsweredAndThePartyInviteTaskInvites()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "pw", "Ayla");
            var (service, account) = await Load(server.LoginPort, o =>
            {
                o.SendParty = true;
                o.NamesSendPartyList.Add(new NameCheck { Name = "Bob", IsSelected = true });
                // Only selected names are invited, so the unselected one must never get a party
                // request.
                o.NamesSendPartyList.Add(new NameCheck { Name = "Cy", IsSelected = false });
            });
            Assert.True((await service.LoginAsync(account.UniqueId, Wait)).Succeeded);
            var game = server.Connections.Last(c => c.IsGame);

            var invite = server.WaitForPacket(Opcodes.RequestJoinParty, Wait);
            // The invite carries the name as a string right after the one-byte opcode.
            Assert.Equal("Bob", new PacketReader(invite, 1).ReadS());

            game.Send(new PacketWriter(Opcodes.FriendInvite).WriteS("Dan").ToArray());
            var friends = (FriendService)account.FriendService;
            await Until(() => friends.PendingRequester == "Dan");
            // Answer accepts the pending request. The reply packet then carries 1 as the first
            // integer after its opcode.
            Assert.True(friends.Answer("Dan", true));
            var answer = server.WaitForPacket(Opcodes.RequestAnswerFriendInvite, Wait);
            Assert.Equal(1, new PacketReader(answer, 1).ReadD());
            Assert.DoesNotContain(game.Received, b => b[0] == Opcodes.RequestJoinParty && new PacketReader(b, 1).ReadS() == "Cy");
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public async Task BotsTalkThroughTheHubInProcessAndOverUdp()
        {
            var previous = BroadcastHub.NetworkBroadcastAddress;
            BroadcastHub.NetworkBroadcastAddress = IPAddress.Loopback;           // no broadcast beyond this machine
            try
            {
                // No login is made here, so port 1 is never contacted, and both accounts share one
                // service.
                var (service, a) = await Load(1, o => o.EnableBotToBotComm = true);
                var b = await service.LoadAsync(null);
                // Turning on network broadcast for b is what makes the hub exchange datagrams on
                // the UDP port.
                b.options.EnableBotToBotComm = b.options.BotToBotNetworkBroadcast = true;
                var chatA = Chat(a);
                var chatB = Chat(b);
                // The account never logs in, so its character name is set by hand for the answers
                // that follow.
                a.User.Name = "Ayla";

                a.Connection.SendBroadcast(BotPacket.Create(0xA1, a, new JObject { ["Sender"] = "Ayla", ["Text"] = "hi" }));
                await Until(() => chatB.Contains("Ayla:hi"));
                Assert.DoesNotContain("Ayla:hi", chatA);                        // the hub hands it back; its own is ignored

                // b's query is answered by a with its character name, which then shows in b's bot
                // list.
                b.Connection.SendBroadcast(BotPacket.Create(0xA0, b, new JObject()));
                await Until(() => b.BotsList.ContainsName("Ayla"));               // a answered with its character
                // The follow message sets or clears b's leader and switches its follow timer to
                // match.
                a.Connection.SendBroadcast(BotPacket.Create(0xA3, a, new JObject { ["Leader"] = "Ayla", ["Follow"] = true }));
                await Until(() => FollowModeService.GetLeader(b) == "Ayla" && b.timerFollow.Enabled);
                a.Connection.SendBroadcast(BotPacket.Create(0xA3, a, new JObject { ["Leader"] = "Ayla", ["Follow"] = false }));
                await Until(() => FollowModeService.GetLeader(b) == null && !b.timerFollow.Enabled);

                // Another program on this machine: a datagram from another port to the hub's port. The hub
                // binds only while an account broadcasts, so it is sent until it arrives.
                byte[] body = BotPacket.Create(0xA1, new AccountRuntime(), new JObject { ["Sender"] = "Far", ["Text"] = "far" }).Data;
                // The two header bytes hold the frame length including themselves, low byte first.
                // The 0 high byte holds only while the body stays under 254 bytes.
                byte[] frame = new byte[] { (byte)(body.Length + 2), 0 }.Concat(body).ToArray();
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // The datagram is sent again every 200 ms, since it is only received once the
                    // hub has bound the port.
                    for (var end = DateTime.UtcNow + Wait; !chatB.Contains("Far:far") && DateTime.UtcNow < end; await Task.Delay(200))
                        udp.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, Connect.BROADCAST_PORT));
                }
                Assert.Contains("Far:far", chatB);
                await service.CloseAsync(a.UniqueId);
                await service.CloseAsync(b.UniqueId);
            }
            finally
            {
                // The address is static and shared, so it is put back even when an assertion
                // fails.
                BroadcastHub.NetworkBroadcastAddress = previous;
            }
        }
    }
}
