/*
 * Drives one account's TCP connections. A login attempt is queued through
 * LoginServerConnectionQueue, opens a tuned socket to the login server and starts the packet
 * threads, and a later GSLogin swaps to a game-server socket with fresh game crypto and an emptied
 * send queue. Outgoing packets pass through SendPkt, which pads login-stage payloads, adds a
 * two-byte length header and enqueues them; SendBroadcast frames the same way for sibling bots.
 * Every drop path converges on HandleDisconnect, which cancels the in-flight connect, wipes
 * account state on the UI thread, and then either schedules a jittered reconnect or stops at the
 * retry limit. Interlocked flags allow one login attempt, one game attempt and one disconnect
 * handling at a time, and a shared cancellation source lets a new attempt or a disconnect abort
 * the previous one.
 */
using VeldaLin.Core.Coordinators;
using VeldaLin.Core.Threads;
using VeldaLin.Crypt;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.Events;
using VeldaLin.Options;
using VeldaLin.Platform;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaLin.Network
{
    /// <summary>
    /// Gerencia a conexão TCP com os servidores do Lineage 2.
    /// </summary>
    public class Connect : INetworkConnect, IDisposable
    {
        /// <summary>
        /// Used as both the send and the receive buffer size, 128 KiB, for the login and game
        /// sockets.
        /// </summary>
        public static int BUFFER_PACKET = 131072;
        public static int BROADCAST_PORT = 16332;
        /// <summary>
        /// Applied in ConfigureSocket as the blocking send and receive timeout of each socket, not
        /// as the connect timeout.
        /// </summary>
        private const int SOCKET_IO_TIMEOUT_MS = 10000;
        /// <summary>
        /// The three keep-alive values are packed in this order into the 12-byte block passed to
        /// IOControl on Windows: the on flag, the idle time before the first probe, then the
        /// interval between probes.
        /// </summary>
        private const uint SOCKET_KEEP_ALIVE_ENABLED = 1;
        private const uint SOCKET_KEEP_ALIVE_IDLE_MS = 30000;
        private const uint SOCKET_KEEP_ALIVE_RETRANSMIT_MS = 10000;

        /// <summary>
        /// Bounds DNS resolution of both server hosts, while ConnectTimeout is the limit
        /// handed to the TCP connect itself.
        /// </summary>
        private static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Guards every read and write of _activeCts, so preparing, finishing and cancelling a
        /// connect never interleave.
        /// </summary>
        private readonly object _connectionSync = new object();
        /// <summary>
        /// Holds the reconnect attempt count and the next due time. CancelReconnect resets it,
        /// which happens on manual login, on game-server connect and on entering the world.
        /// </summary>
        private readonly ReconnectBackoffController _reconnectController = new ReconnectBackoffController(5, null, null);
        /// <summary>
        /// Cancellation source of the connect attempt in flight, or null when none is running; a
        /// new attempt cancels the previous one through it.
        /// </summary>
        private CancellationTokenSource _activeCts;
        public IAccountContext context;

        // Guards concorrentes contra reentrância de LoginLogin/GSLogin.
        // Interlocked garante apenas uma tentativa por conexão a qualquer momento.
        private int _disposed;
        /// <summary>
        /// Each flag is 0 or 1 and is flipped with Interlocked. The two connect flags are released
        /// in the finally of the matching attempt, so a thrown exception cannot leave them stuck at
        /// 1.
        /// </summary>
        private int _isGameConnectInProgress;
        private int _isLoginConnectInProgress;
        /// <summary>
        /// Set by the first HandleDisconnect call and cleared only when a login attempt runs, a
        /// hook session begins, the game server connects or the world is entered; until then
        /// further disconnect reports are ignored.
        /// </summary>
        private int _isDisconnectInProgress;
        /// <summary>
        /// Set when a drop that is eligible for reconnect happens during combat.
        /// ResumePendingCombat consumes it once to restart combat after reconnecting, and a manual
        /// login clears it.
        /// </summary>
        private int _pendingCombatResumeAfterEnter;

        public Connect(IAccountContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Read-only views of the controller; they change only through Schedule and Reset.
        /// </summary>
        internal int ReconnectAttempts => _reconnectController.Attempts;
        internal DateTimeOffset? NextReconnectDueTime => _reconnectController.NextAttemptAt;

        /// <inheritdoc />
        public void Dispose()
        {
            // Exchange makes disposal run once, even when it is called repeatedly or concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Cancelling first aborts a blocking resolve or connect. That attempt's filtered catch
            // then sees _disposed set and only closes its socket instead of scheduling a
            // reconnect. Account state is not reset here.
            CancelActiveConnect();
            TryCloseGSSocket();
            TryCloseLSSocket();
        }

        /// <summary>Fecha socket de game server com shutdown (reconnect abrupto).</summary>
        public void TryCloseGSSocket()
        {
            // Shutdown and Close errors are swallowed because the socket may already be dead. The
            // reference is cleared in every case, so later null checks treat the game socket as
            // gone.
            if (context.gsSock != null)
            {
                try
                {
                    context.gsSock.Shutdown(SocketShutdown.Both);
                    context.gsSock.Close();
                }
                catch (Exception)
                {
                }
                context.gsSock = null;
            }
        }

        /// <summary>
        /// Inicia a conexão com o Login Server, propagando username e password
        /// até <see cref="LSLoginOutOfGame(string, string)"/>.
        /// </summary>
        public void LSLogin(string username, string password)
        {
            if (context.IsDisposed || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // In IG mode the hook receives the credentials and no socket is opened here. A failure
            // to start the hook is only logged and shown; no reconnect is scheduled.
            if (context.options.ConnectionMode == ConnectionMode.IG)
            {
                try
                {
                    context.StartHook(username, password);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Falha ao iniciar modo Igxe (Hook): " + ex.Message);
                    context.EventBus?.Publish(new ChatMessageReceived("Falha ao iniciar modo Igxe (Hook): " + ex.Message, L2ChatTypes.SysLog, null));
                }
            }
            else
            {
                LSLoginOutOfGame(username, password);
            }
        }

        /// <summary>Abre socket no Login Server e prepara o handshake de LoginServer.</summary>
        /// <param name="username">Conta a autenticar no Login Server.</param>
        /// <param name="password">Senha da conta a autenticar.</param>
        public void LSLoginOutOfGame(string username, string password)
        {
            // username/password sao os valores repassados pelo caller (LSLogin).
            if (context.IsDisposed || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Empty or whitespace credentials stop before any flag is taken, so nothing needs
            // releasing.
            if (string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(password))
            {
                Logger.Warning("Connect aborted: missing LoginName/Password credentials.");
                context.EventBus?.Publish(new ChatMessageReceived("Connect aborted: missing owned LoginName/Password credentials.", L2ChatTypes.General, null, "Red"));
                return;
            }

            // Hook-mode accounts never own sockets, so both this method and ConnectGameServer
            // refuse them.
            if (context.ConnectionMode == AccountConnectionMode.Hook)
            {
                Logger.Warning("Connect aborted: HOOK-only account cannot open an owned login/game socket.");
                context.EventBus?.Publish(new ChatMessageReceived("Connect aborted: HOOK-only accounts cannot open owned sockets.", L2ChatTypes.SysLog, null));
                return;
            }

            if (context.IsDisposed || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Login manual: cancela o ciclo de reconexao pendente antes de abrir o socket.
            if (context.isLoginManual)
            {
                // A manual login discards the pending retry and its attempt count, and drops any
                // combat resume left by an earlier drop, so the fresh session starts idle.
                CancelReconnect();
                Interlocked.Exchange(ref _pendingCombatResumeAfterEnter, 0);
            }

            // Only one login attempt may be queued or running at once. The flag is released in
            // AttemptLoginConnect's finally, or below when queueing fails.
            if (Interlocked.CompareExchange(ref _isLoginConnectInProgress, 1, 0) != 0)
            {
                Logger.Debug("Connect attempt for " + username + " ignored. Reason: an owned connect cycle is already active.");
                return;
            }

            // Cleared before queueing so that an earlier manual logout no longer makes
            // AttemptLoginConnect return early or suppresses reconnects.
            context.isLogutManual = false;
            Logger.Info("[AUTH][CONNECT_INIT] Initiating Login Server connect for account " + username);

            // The account scope tags log lines written during the attempt with this UniqueId.
            // TryRun returning false means the work never ran, so the flag is released here and,
            // with auto reconnect on, a retry is scheduled.
            if (!LoginServerConnectionQueue.TryRun(context, () =>
            {
                using (Logger.BeginAccountScope(context.UniqueId))
                {
                    AttemptLoginConnect(username, password);
                }
            }))
            {
                Interlocked.Exchange(ref _isLoginConnectInProgress, 0);
                if (context.options.AutoReconnect && !context.isLogutManual)
                {
                    ScheduleReconnect("Falha ao enfileirar Login Server.");
                }
            }
        }

        /// <summary>
        /// Inicia a conexao com o Game Server. Com transporte de socket compartilhado,
        /// segura o transporte e conecta em background.
        /// </summary>
        public void GSLogin()
        {
            // A true BeginHold reserves the shared transport for the background connect. EndHold
            // runs in the task's finally, or here if Task.Run itself throws, so every granted hold
            // is released once. Without a socket transport or a granted hold, the connect runs
            // synchronously on the caller.
            SocketPacketTransport transport = context.Transport as SocketPacketTransport;
            if (transport != null && transport.BeginHold())
            {
                try
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            ConnectGameServer();
                        }
                        finally
                        {
                            transport.EndHold();
                        }
                    });
                }
                catch
                {
                    transport.EndHold();
                    throw;
                }
                return;
            }

            ConnectGameServer();
        }

        private void ConnectGameServer()
        {
            if (context.ConnectionMode == AccountConnectionMode.Hook)
            {
                Logger.Warning("GSLogin aborted: HOOK-only account cannot open an owned game socket.");
                context.EventBus?.Publish(new ChatMessageReceived("GSLogin aborted: HOOK-only accounts cannot open owned sockets.", L2ChatTypes.SysLog, null));
                return;
            }

            if (context.IsDisposed || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Unlike the login path there is no queue here, so a concurrent caller is simply
            // ignored while an attempt runs.
            if (Interlocked.CompareExchange(ref _isGameConnectInProgress, 1, 0) != 0)
            {
                Logger.Debug("Game Server connect attempt for " + (context.LoginName ?? string.Empty) + " ignored. Reason: an owned connect cycle is already active.");
                return;
            }

            // Cancels any previous attempt's token and makes this one active, so HandleDisconnect
            // or Dispose can abort the resolve and connect below.
            CancellationTokenSource cts = PrepareConnectCancellation();
            CancellationToken token = cts.Token;
            try
            {
                context.EventBus?.Publish(new AccountConnecting(context.Session?.username, "Game Server"));
                // The login socket is closed before the game socket opens, because the game stage
                // does not use it again.
                TryCloseLSSocket();

                // A missing or invalid server goes through OnLogout, which runs HandleDisconnect
                // with reconnect allowed, so it counts as a drop rather than a silent stop.
                if (context.options.SelectedServer == null)
                {
                    string noServerMessage = "Nenhum Game Server selecionado.";
                    Logger.Error(noServerMessage);
                    context.EventBus?.Publish(new ChatMessageReceived(noServerMessage, L2ChatTypes.General, null, "Red"));
                    context.Connection.OnLogout();
                    return;
                }

                string gameIp = context.options.SelectedServer.IP;
                int gamePort = context.options.SelectedServer.Port;
                if (string.IsNullOrEmpty(gameIp) || gamePort <= 0)
                {
                    string invalidServerMessage = string.Format("Game Server invalido: {0}:{1}.", gameIp ?? "(vazio)", gamePort);
                    Logger.Error(invalidServerMessage);
                    context.EventBus?.Publish(new ChatMessageReceived(invalidServerMessage, L2ChatTypes.General, null, "Red"));
                    context.Connection.OnLogout();
                    return;
                }

                // The overrides apply independently: an empty override IP or a zero port keeps the
                // value from SelectedServer.
                if (context.options.OverwriteRealmIpAndPort)
                {
                    if (!string.IsNullOrEmpty(context.options.GameServerIP))
                    {
                        gameIp = context.options.GameServerIP;
                    }
                    if (context.options.GameServerPort > 0)
                    {
                        gamePort = context.options.GameServerPort;
                    }
                }

                // Resolution is bounded by ResolveTimeout and honours the token. A cancel here
                // surfaces as OperationCanceledException to the catches below.
                IPAddress gameAddress = NetworkConnectHelper.ResolveIp(gameIp, ResolveTimeout, token);
                context.EventBus?.Publish(new ChatMessageReceived($"[1] Conectando Game Server: {gameIp}:{gamePort}."));
                IPEndPoint GameServerEndPoint = new IPEndPoint(gameAddress, gamePort);

                Logger.Info($"Criando socket GameServer: {gameIp}:{gamePort}...");

                // The socket is always IPv4 and receives the same buffer sizes and socket tuning
                // as the login socket.
                context.gsSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                { SendBufferSize = BUFFER_PACKET, ReceiveBufferSize = BUFFER_PACKET };
                ConfigureSocket(context.gsSock);

                NetworkConnectHelper.ConnectSocketToEndPoint(
                    context.gsSock,
                    GameServerEndPoint,
                    ConnectTimeout,
                    token,
                    false);

                // Order matters here. The queue is emptied so no login-stage packets go to the
                // game socket. GameCrypt is replaced and IsLoginServerStage turned off before any
                // send, because SendPkt pads by that flag. The reader and writer exist before
                // ProtocolVersion is queued.
                if (context.gsSock.Connected)
                {
                    context.EventBus?.Publish(new ChatMessageReceived("[X] Conectado."));
                    context.sendQueue.ClearSafe();
                    context.GameCrypt = new GameCrypt();
                    context.IsLoginServerStage = false;
                    AttachSocket(context.gsSock);
                    context.binWriter = new BinaryWriter(new NetworkStream(context.gsSock));
                    // Stop then Start restarts timerLogin's countdown from zero for the game
                    // stage.
                    context.timerLogin.Stop();
                    context.timerLogin.Start();
                    context.Send.ProtocolVersion();
                    context.FRequestList.ClearAllSafe();
                    Logger.Info($"[CONNECT] Game Server TCP connection established to {gameIp}:{gamePort}.");
                }
                else
                {
                    // The socket is closed before OnConnectFailure, so the reset triggered there
                    // finds nothing half-open.
                    TryCloseGSSocket();
                    OnConnectFailure("Falha ao conectar Game Server.");
                }
            }
            catch (OperationCanceledException) when (context.IsDisposed || Volatile.Read(ref _disposed) != 0 || context.isLogutManual)
            {
                // Reached only when the cancellation came from disposal or a manual logout. Any
                // other cancellation falls through to the general catch and is treated as a failed
                // connect that may reconnect.
                TryCloseGSSocket();
            }
            catch (Exception ex)
            {
                Logger.Error("Error GSLogin: " + ex.Message);
                context.EventBus?.Publish(new ChatMessageReceived("Error GSLogin: " + ex.Message, L2ChatTypes.General, null, "Red"));
                OnConnectFailure("Error GSLogin: " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the token source is disposed
                // and the game flag released.
                FinishConnectCancellation(cts);
                Interlocked.Exchange(ref _isGameConnectInProgress, 0);
            }
        }

        private void AttachSocket(Socket sock)
        {
            // With shared network workers the transport reads from the socket and the per-account
            // reader is nulled. Otherwise, or when Transport is not a SocketPacketTransport, a
            // dedicated reader is created.
            if (ThreadManager.SharedNetworkWorkers)
            {
                SocketPacketTransport transport = context.Transport as SocketPacketTransport;
                if (transport != null)
                {
                    transport.AttachSocket(sock);
                    context.binReader = null;
                    return;
                }
            }
            context.binReader = SocketPacketTransport.CreateReader(sock);
        }

        /// <summary>
        /// Prepends a little-endian length that counts the two header bytes themselves: a 10-byte
        /// payload gives a 12-byte frame starting 0x0C 0x00. Payloads above 65533 bytes cannot be
        /// described in two bytes, so null is returned and callers drop the packet.
        /// </summary>
        internal static byte[] FramePayload(byte[] payload)
        {
            if (payload.Length + 2 > ushort.MaxValue)
            {
                return null;
            }

            byte[] framed = new byte[payload.Length + 2];
            framed[0] = (byte)(framed.Length & 0xFF);
            framed[1] = (byte)(framed.Length >> 8);
            Buffer.BlockCopy(payload, 0, framed, 2, payload.Length);
            return framed;
        }

        public void SendPkt(Packet packet)
        {
            // Outside the login stage SyntheticSkills may consume the packet, in which case
            // nothing is queued.
            if (!context.IsLoginServerStage &&
                (context.SyntheticSkills?.TryHandleOutgoing(packet) ?? false))
            {
                return;
            }

            // Login-stage payloads are zero-padded to the smallest multiple of 8 that is strictly
            // greater than length plus 8. A 20-byte payload gives size 28 and a 32-byte buffer; a
            // 24-byte payload gives size 32 and a 40-byte buffer. The padded array replaces
            // packet.Data, so the caller's packet changes.
            if (context.IsLoginServerStage)
            {
                int size = packet.Data.Length + 8;
                byte[] newData = new byte[size + (8 - size % 8)];
                packet.Data.CopyTo(newData, 0);
                packet.Data = newData;
            }

            // Prepend little-endian size (includes the 2 size bytes).
            byte[] framed = FramePayload(packet.Data);
            if (framed == null)
            {
                Logger.Warning($"Packet too large to fit 2-byte size header ({packet.Data.Length} bytes payload). Packet dropped.");
                return;
            }

            Packet wrapped = Packet.Create(framed, false, context.IsLoginServerStage);

            // The debug event and its packet are built only when something subscribes to it.
            if (context.EventBus?.HasSubscribers<DebugPacketCaptured>() ?? false)
            {
                context.EventBus.Publish(new DebugPacketCaptured(wrapped));
            }

            Logger.Debug(string.Format(
                "[SEND] Packet 0x{0} queued ({1} bytes).",
                wrapped.Data != null && wrapped.Data.Length > 2 ? wrapped.Data[2].ToString("X2") : "--",
                wrapped.Data?.Length ?? 0));
            // Only enqueues; ResetRuntimeState and a successful game connect empty this queue
            // again.
            context.sendQueue.AddSafe(wrapped);
        }

        /// <summary>Dispara apos OnEnterWorld remoto. Retoma combate pendente e sobe threads secundarias.</summary>
        public void OnEnter()
        {
            // Entering the world counts as success: the retry counter resets, a later drop can be
            // handled again, and a combat resume left by a mid-combat drop is started once.
            CancelReconnect();
            Interlocked.Exchange(ref _isDisconnectInProgress, 0);
            context.StartHelperThreads();
            ResumePendingCombat();

            if (AutoShotSelector.IsShotsActive(context))
            {
                foreach (L2ShotsTypes shot in AutoShotSelector.GetEffectiveShots(context))
                {
                    context.Send.RequestAutoSoulShot((int)shot, 1);
                }
            }

            if (context.options.AutoSummon)
            {
                context.pet.SummonPet();
            }

            // An invite task is created for each selected name that is not the character's own and
            // not already in the party, while the party has fewer than 8 members, and only when
            // the character is outside a party or leads it.
            if (context.options.SendParty)
            {
                foreach (NameCheck nameCheck in context.options.NamesSendPartyList)
                {
                    if (nameCheck.Name != context.User.Name && nameCheck.IsSelected && context.PartyList.Count < 8 && !context.PartyList.ContainsName(nameCheck.Name))
                    {
                        if (!context.isInParty || context.isPartyLeader)
                        {
                            context.TasksSendPartyList.Add(nameCheck.Name, context.CreateThreadSendParty(nameCheck.Name));
                        }
                    }
                }
            }

            Logger.Info("[" + context.User.Name + "] Entrou no game.");
            context.EventBus?.Publish(new AccountEnteredWorld());
            // Log lines for this UniqueId carry the character name from here until
            // HandleDisconnect clears it.
            Logger.SetCharacter(context.UniqueId, context.User.Name);
            context.options.ScriptsList.notify("OnEnter", new object[] { context.User.objId });
        }

        /// <summary>Inicia uma sessao de hook, liberando o tratamento de uma nova desconexao.</summary>
        public void BeginHookSession()
        {
            // Only the disconnect guard is cleared, so the hook session's first drop is handled;
            // the reconnect counter is left as it is.
            Interlocked.Exchange(ref _isDisconnectInProgress, 0);
        }

        /// <summary>Chamado apos o socket no game server conectar.</summary>
        public void OnGameServerConnected()
        {
            // Resets reconnect state and the disconnect guard as soon as the game socket connects.
            // ResumePendingCombat keeps its flag if the account is not ready yet, so OnEnter can
            // try again.
            CancelReconnect();
            Interlocked.Exchange(ref _isDisconnectInProgress, 0);
            ResumePendingCombat();
        }

        /// <summary>Limpa o estado de conexao e de runtime da conta na thread de UI.</summary>
        public void Reset()
        {
            // All teardown runs through the UI-thread invoker, so state bound to the interface
            // changes on that thread.
            context.InvokeOnUiThread(ResetRuntimeState);
        }

        private void ResetRuntimeState()
        {
            Logger.Debug("Reset");
            // Threads stop before the reader, writer and sockets below are disposed. Disposal
            // errors are swallowed because the streams may already be broken.
            context.StopThreads();

            if (context.timerLogin != null && context.timerLogin.Enabled)
            {
                context.timerLogin.Stop();
            }
            if (context.timerFollow != null && context.timerFollow.Enabled)
            {
                context.timerFollow.Stop();
            }
            if (context.timerCombat != null && context.timerCombat.Enabled)
            {
                context.timerCombat.Stop();
            }

            context.sendQueue.ClearSafe();
            try
            {
                context.binReader?.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                context.binWriter?.Dispose();
            }
            catch (Exception)
            {
            }
            context.binReader = null;
            context.binWriter = null;
            TryCloseGSSocket();
            TryCloseLSSocket();

            // Listeners hear of the drop before the stage flags return to login with fresh crypto
            // and profile objects. AttemptLoginConnect later replaces LoginCrypt and
            // ProtocolProfile with preset-specific ones.
            context.EventBus?.Publish(new ConnectionStateChanged(false, null));
            context.isInGame = false;
            context.isGSConnected = false;
            context.isInCharacterCreation = false;
            context.IsLoginServerStage = true;
            context.LoginCrypt = new LoginCrypt();
            context.GameCrypt = new GameCrypt();
            context.ProtocolProfile = new ProtocolProfile();

            // Only owned-socket accounts get a new transport, and the old one is disposed first.
            if (context.ConnectionMode == AccountConnectionMode.Owned)
            {
                context.Transport?.Dispose();
                context.Transport = new SocketPacketTransport();
            }

            // Restores the summon skill from the options, then empties every per-session list,
            // cache and map layer, so the next login starts from nothing.
            context.pet.currentSkill = context.options.CbAutoSummonSelectedItem;
            context.PetInventory.ClearSafe();
            context.PetList.ClearSafe();
            context.TasksSendPartyList.Clear();
            context.MovingObjectsList.Clear();
            context.MRequestList.ClearSafe();
            context.ItemRequestList.ClearSafe();
            context.FRequestList.ClearAllSafe();
            context.PRequestList.ClearSafe();
            context.options.AutoItemsList.TryToStopAll();
            context.Inventory.ClearSafe();
            context.SkillsList.ClearSafe();
            context.DroppedItemsList.ClearSafe();
            context.DroppedItemsSpatial.Clear();
            context.PartyList.ClearSafe();
            context.MultiParty.ClearSafe();
            context.MailList.ClearSafe();
            context.SentMailList.ClearSafe();
            context.BuyList.ClearSafe();
            context.PrivateStoreList.ClearSafe();
            context.CharactersList.ClearSafe();
            context.PublishedItemCache.ClearSafe();
            context.User.HasKnownBuffList = false;
            context.User.Buffs.ClearSafe();
            context.User.DyeList.ClearSafe();
            // OnChanged is raised by hand after the clear so dye listeners refresh.
            context.User.DyeList.OnChanged(EventArgs.Empty);
            ResetCharacterState();
            context.lastBBSHtml = string.Empty;
            context.lastNPCHtml = string.Empty;
            context.tradePartnerName = null;
            context.options.AutoSkillsList.UnlinkSkills();
            context.combat.UnlinkCombatSkills();
            context.CreaturesList.ClearSafe();
            context.CreaturesSpatial.Clear();
            context.EventBus?.Publish(new MapObjectsCleared());
            context.MapObjectsList.Clear();
            context.map.ClearMapTiles();
            context.map.HideUserMarker();
            context.map.ClearPositionText();
            context.map.RemoveCombatPath();
            context.map.RemoveMarker();
            context.map.RemoveCombatZone();
            context.CombatBlackList.ClearSafe();
            context.CombatAtkersList.ClearSafe();
            context.targetCrt = null;
            context.ClearTargetInfo();

            // Targets and follow mode stop and the combat flags are cleared, which is why
            // HandleDisconnect reads isInCombat before it calls Reset.
            context.combat.ResetBothTargets();
            FollowModeService.Stop(context, false);

            context.isWaitingPl = false;
            context.isAttacking = false;
            context.isInCombat = false;

            /* Reseta flags de grupo para status "Aguardando" na lista de contas */
            context.isInParty = false;
            context.isPartyLeader = false;
        }

        /// <summary>Reseta estado de char logado. Nao mexe em reconnect - OnLogout e o caminho principal.</summary>
        private void ResetCharacterState()
        {
            // Returns without changes when there is no user; otherwise it zeroes identity, stats,
            // position and state flags and sets IsReady to true.
            L2User user = context.User;
            if (user == null)
            {
                return;
            }

            user.objId = 0;
            user.Name = null;
            user.Title = null;
            user.Level = 0;
            user.ClassId = 0;
            user.ClassName = null;
            user.HP = 0;
            user.MaxHP = 0;
            user.MP = 0;
            user.MaxMP = 0;
            user.CP = 0;
            user.MaxCP = 0;
            user.Exp = 0;
            user.SP = 0;
            user.Load = 0;
            user.MaxLoad = 0;
            user.PAtk = 0;
            user.MAtk = 0;
            user.PDef = 0;
            user.MDef = 0;
            user.PAtkSpd = 0;
            user.MAtkSpd = 0;
            user.EvasionRate = 0;
            user.Accuracy = 0;
            user.Crit = 0;
            user.RunSpeed = 0;
            user.WalkSpeed = 0;
            user.STR = 0;
            user.DEX = 0;
            user.CON = 0;
            user.INT = 0;
            user.WIT = 0;
            user.MEN = 0;
            user.PvPKills = 0;
            user.PKKills = 0;
            user.Karma = 0;
            user.Fame = 0;
            user.Vitality = 0;
            user.AtkElement = L2ElementTypes.None;
            user.AtkElementPower = 0;
            user.DefFire = 0;
            user.DefWater = 0;
            user.DefWind = 0;
            user.DefEarth = 0;
            user.DefHoly = 0;
            user.DefUnholy = 0;
            user.HennaSTR = 0;
            user.HennaDEX = 0;
            user.HennaCON = 0;
            user.HennaINT = 0;
            user.HennaWIT = 0;
            user.HennaMEN = 0;
            user.Pet = null;
            user.LastSkillUsed = null;
            user.ExpertiseLevel = L2GradeTypes.None;
            user.X = 0;
            user.Y = 0;
            user.Z = 0;
            user.IsDead = false;
            user.IsSitting = false;
            user.IsRunning = false;
            user.Gauge = 0;
            user.IsReady = true;
            user.RecommLeft = 0;
            user.RecommHave = 0;
            user.MaxGauge = 0;
        }

        /// <summary>Disparado quando S_LOGOUT chega do game server.</summary>
        public void OnLogout()
        {
            // A remote logout always allows reconnect.
            OnLogout("Logout remoto (S_LOGOUT).");
        }

        /// <summary>Disparado por S_LOGOUT (saida do game server) ou pelo fallback de reconnect.</summary>
        public void OnLogout(string reason)
        {
            HandleDisconnect(reason, allowReconnect: true);
        }

        /// <summary>
        /// retryable becomes allowReconnect, and false also stops the reconnect timer before
        /// anything else, so a pending retry cannot fire.
        /// </summary>
        public void OnLoginFailure(string reason, bool retryable)
        {
            HandleDisconnect(reason, retryable);
        }

        /// <summary>Envia pacote aos outros bots via BroadcastHub.</summary>
        public void SendBroadcast(Packet packet)
        {
            // Does nothing unless bot-to-bot communication is enabled in the options.
            if (!context.options.EnableBotToBotComm)
            {
                return;
            }

            byte[] framed = FramePayload(packet.Data);
            if (framed == null)
            {
                Logger.Warning($"Packet too large to fit 2-byte size header ({packet.Data.Length} bytes payload). Packet dropped.");
                return;
            }

            // The debug copy is a separate clone marked as bot-to-bot, so subscribers never hold
            // the array handed to BroadcastHub.
            if (context.EventBus?.HasSubscribers<DebugPacketCaptured>() ?? false)
            {
                Packet captured = Packet.Create((byte[])framed.Clone(), false, false);
                captured.IsBotToBotPacket = true;
                context.EventBus.Publish(new DebugPacketCaptured(captured));
            }

            BroadcastHub.Send(framed, context.TenantId);
            // Counts the full frame, header included, in the same total that HandleDisconnect
            // reports as S.
            context.TotalBytesSent += framed.Length;
        }

        /// <summary>Fecha socket de login com shutdown - chamado em reconnect abrupto.</summary>
        public void TryCloseLSSocket()
        {
            // Same pattern as TryCloseGSSocket: close errors are swallowed and the reference is
            // always cleared.
            if (context.lsSock != null)
            {
                try
                {
                    context.lsSock.Shutdown(SocketShutdown.Both);
                    context.lsSock.Close();
                }
                catch (Exception)
                {
                }
                context.lsSock = null;
            }
        }

        private void AttemptLoginConnect(string username, string password)
        {
            // Runs inside LoginServerConnectionQueue; the finally below releases the login flag
            // taken by LSLoginOutOfGame.
            CancellationTokenSource cts = PrepareConnectCancellation();
            CancellationToken cancellationToken = cts.Token;
            try
            {
                // A manual logout or disposal between queueing and running ends the attempt
                // quietly.
                if (context.IsDisposed || Volatile.Read(ref _disposed) != 0 || context.isLogutManual)
                {
                    return;
                }

                // Reset wipes the previous session first. The disconnect guard is then cleared, so
                // a failure of this attempt is handled again.
                Reset();
                Interlocked.Exchange(ref _isDisconnectInProgress, 0);
                TryCloseLSSocket();

                // The preset supplies the protocol profile and the initial login key. A machine
                // guard is requested only when the preset names an identity prefix; otherwise null
                // is passed.
                ServerConnectionPreset preset = ServerPresetCatalog.Resolve(
                    context.options.ServerPresetId);
                byte[] machineGuard = string.IsNullOrEmpty(
                    preset.GuardIdentityPrefix)
                    ? null
                    : context.GetServerMachineGuard(preset.GuardIdentityPrefix);
                context.ProtocolProfile = preset.CreateProtocolProfile(machineGuard);
                context.LoginCrypt = new LoginCrypt(preset.GetInitialLoginKey());

                // A preset LoginHost overrides the configured IP. The port comes from the options
                // only for preset Id 0; any other preset uses its own port.
                string loginIp = string.IsNullOrWhiteSpace(preset.LoginHost)
                    ? context.options.LoginServerIP
                    : preset.LoginHost;
                int loginPort = preset.Id == ServerConnectionPreset.CustomSelectionId
                    ? context.options.LoginServerPort
                    : preset.LoginPort;
                context.EventBus?.Publish(new AccountConnecting(username, "Login Server"));
                context.EventBus?.Publish(new ChatMessageReceived($"[0] Conectando Login Server: {loginIp}:{loginPort}."));

                IPAddress loginAddress = NetworkConnectHelper.ResolveIp(loginIp, ResolveTimeout, cancellationToken);
                IPEndPoint LoginServerEndPoint = new IPEndPoint(loginAddress, loginPort);

                Logger.Info($"Criando socket LoginServer: {loginAddress}:{loginPort}...");

                context.lsSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                { SendBufferSize = BUFFER_PACKET, ReceiveBufferSize = BUFFER_PACKET };
                ConfigureSocket(context.lsSock);

                NetworkConnectHelper.ConnectSocketToEndPoint(
                    context.lsSock,
                    LoginServerEndPoint,
                    ConnectTimeout,
                    cancellationToken,
                    true);

                // Credentials are kept in Session only after the socket connects. Packet threads
                // are started on this stage only, and ConnectGameServer does not start them again.
                if (context.lsSock.Connected)
                {
                    context.EventBus?.Publish(new ChatMessageReceived("[X] Conectado."));
                    context.Session = new Session
                    {
                        username = username,
                        password = password
                    };
                    AttachSocket(context.lsSock);
                    context.binWriter = new BinaryWriter(new NetworkStream(context.lsSock));
                    context.StartPacketThreads();
                    context.timerLogin.Stop();
                    context.timerLogin.Start();
                    context.EventBus?.Publish(new ConnectionStateChanged(true, "Login Server"));
                    Logger.Info($"[CONNECT] Login Server TCP connection established to {loginAddress}:{loginPort}.");
                }
                else
                {
                    TryCloseLSSocket();
                    OnConnectFailure("Falha ao conectar Login Server.");
                }
            }
            catch (OperationCanceledException) when (context.IsDisposed || Volatile.Read(ref _disposed) != 0 || context.isLogutManual)
            {
                // Reached only for cancellations from disposal or a manual logout, so the socket
                // is closed without any failure report.
                TryCloseLSSocket();
            }
            catch (Exception ex)
            {
                Logger.Error("Error LSLoginOutOfGame: " + ex.Message);
                context.EventBus?.Publish(new ChatMessageReceived("Error LSLoginOutOfGame: " + ex.Message, L2ChatTypes.General, null, "Red"));
                OnConnectFailure("Error LSLoginOutOfGame: " + ex.Message);
            }
            finally
            {
                // Runs on every exit so the token source is disposed and a new login attempt can
                // be accepted.
                FinishConnectCancellation(cts);
                Interlocked.Exchange(ref _isLoginConnectInProgress, 0);
            }
        }

        /* -------------------------------------------------
         * Rotina unificada de queda de conexao / logout
         *
         *   reason         : texto que vai pro log e tray (ex: "DisconnectReason=7,123ms")
         *   allowReconnect : true em OnLogout / retryable em OnLoginFailure
         * ------------------------------------------------- */
        private void HandleDisconnect(string reason, bool allowReconnect)
        {
            // Stopping the timer comes before the reentry guard, so even a duplicate non-retryable
            // report cancels a pending retry.
            if (!allowReconnect && context.timerReconnect != null)
            {
                context.timerReconnect.Stop();
            }

            // Only the first report since the guard was last cleared proceeds. Later ones are
            // logged and dropped, so one drop yields one reset and at most one scheduled retry.
            if (Interlocked.Exchange(ref _isDisconnectInProgress, 1) != 0)
            {
                Logger.Debug("Disconnect handling for " + (context.LoginName ?? string.Empty) + " was already active. Reason: " + reason);
                return;
            }

            // Aborts any resolve or connect still running so it cannot race the reset below.
            CancelActiveConnect();

            // Stage and combat state are read before Reset clears them.
            string stage = context.IsLoginServerStage
                ? "Login Server"
                : "Game Server";
            string safeReason = string.IsNullOrWhiteSpace(reason)
                ? "motivo desconhecido"
                : reason.Trim();

            // Combat is resumed after reconnect only when this drop may reconnect and the account
            // was fighting.
            if (allowReconnect && context.options.AutoReconnect
                && !context.isLogutManual && context.isInCombat)
            {
                Interlocked.Exchange(ref _pendingCombatResumeAfterEnter, 1);
            }

            // The byte totals received and sent are appended after the reason.
            string message = "Desconectado do " + stage + " conta " + (context.LoginName ?? string.Empty) + " - "
                + string.Format("{0} bytes R:{1} S:{2}.", safeReason, context.TotalBytesReceived, context.TotalBytesSent);
            Logger.Warning(message);
            context.EventBus?.Publish(new ChatMessageReceived(message, L2ChatTypes.SysLog, null, "Red"));

            Reset();

            context.options.ScriptsList.notify("OnLogout");

            bool reconnectShouldBeScheduled = allowReconnect
                && context.options.AutoReconnect
                && !context.isLogutManual
                && !context.IsDisposed;

            // A limit of 0 or less means unlimited retries. With a limit of 5, once the controller
            // has counted 5 attempts the timer is stopped, and only a manual login or entering the
            // world resets the count.
            int maxReconnectAttempts = context.options.AutoReconMaxTries;

            if (reconnectShouldBeScheduled && maxReconnectAttempts > 0
                && _reconnectController.Attempts >= maxReconnectAttempts)
            {
                context.timerReconnect?.Stop();
                string doneMessage = $"Reconexao automatica esgotada apos {maxReconnectAttempts} tentativas abortadas. Pressione Login para retomar manualmente.";
                Logger.Warning($"{context.LoginName ?? string.Empty}: {doneMessage}");
                context.EventBus?.Publish(new ChatMessageReceived(doneMessage));
            }
            else if (reconnectShouldBeScheduled)
            {
                // Otherwise the controller counts a new attempt, and the message shows the attempt
                // number, the delay in whole seconds and whether the controller flagged rate
                // limiting.
                ReconnectBackoffSchedule schedule = ScheduleReconnect(safeReason);
                context.EventBus?.Publish(new ChatMessageReceived(schedule.RateLimited
                    ? $"Reconectando ({schedule.Attempts}) em {schedule.Delay.TotalSeconds:F0} s por rate-limit no Login Server..."
                    : $"Reconectando ({schedule.Attempts}) em {schedule.Delay.TotalSeconds:F0} s!..."));
            }
            else if (context.isLogutManual)
            {
                // Without a scheduled retry, the message says whether a manual logout or a
                // disabled reconnect was the cause.
                context.EventBus?.Publish(new ChatMessageReceived("Logout Manual..."));
            }
            else if (!context.isLogutManual)
            {
                context.EventBus?.Publish(new ChatMessageReceived(
                    allowReconnect ? "Auto Reconnect..." : "Auto Reconnect desativado..."));
            }

            // Character tagging of logs ends and AccountLoggedOut is published on every path that
            // got past the guard.
            Logger.ClearCharacter(context.UniqueId);
            context.EventBus?.Publish(new AccountLoggedOut());
        }

        /// <summary>
        /// Null sockets are ignored.
        /// </summary>
        private static void ConfigureSocket(Socket sock)
        {
            if (sock == null)
            {
                return;
            }

            // NoDelay sends small packets at once, and the 10-second timeouts apply to blocking
            // send and receive calls.
            sock.NoDelay = true;
            sock.ReceiveTimeout = SOCKET_IO_TIMEOUT_MS;
            sock.SendTimeout = SOCKET_IO_TIMEOUT_MS;
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            try
            {
                if (HostPlatform.Current.IsWindows)
                {
                    // Three uints in machine byte order: enabled 1, 30000 ms of idle before the
                    // first probe, and 10000 ms between probes.
                    byte[] keepAliveValues = new byte[12];
                    BitConverter.GetBytes(SOCKET_KEEP_ALIVE_ENABLED).CopyTo(keepAliveValues, 0);
                    BitConverter.GetBytes(SOCKET_KEEP_ALIVE_IDLE_MS).CopyTo(keepAliveValues, 4);
                    BitConverter.GetBytes(SOCKET_KEEP_ALIVE_RETRANSMIT_MS).CopyTo(keepAliveValues, 8);
                    sock.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
                }
                else
                {
                    // Other hosts get the same idle time and probe interval, in seconds, as
                    // TCP-level options.
                    sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
                    sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
                }
            }
            catch (Exception ex)
            {
                // Keep-alive tuning is best effort: a failure is logged and the socket is used
                // anyway.
                Logger.Warning("Falha ao configurar keep-alive do socket: " + ex.Message);
            }
        }

        private void OnConnectFailure(string reason)
        {
            // Failures after disposal or a manual logout are not reported.
            if (context.IsDisposed || Volatile.Read(ref _disposed) != 0 || context.isLogutManual)
            {
                return;
            }

            // Reported as a retryable network rejection, then routed through OnLogout so the usual
            // reconnect rules apply.
            context.EventBus?.Publish(new LoginRejected(LoginFailureKind.Network, reason, true));
            OnLogout(reason);
        }

        /// <summary>
        /// Aciona o retry do login server apos uma queda. Calcula o delay a partir de
        /// AutoReconDelay com um offset por conta e reinicia o timer de reconnect com ele.
        /// </summary>
        private ReconnectBackoffSchedule ScheduleReconnect(string lastReason)
        {
            // AutoReconDelay is in seconds, with a floor of 1 and a cap of one day: 30 gives a
            // 30000 ms base delay, and 0 or a negative value gives 1000 ms.
            long delaySeconds = Math.Max(1L, context.options.AutoReconDelay);
            TimeSpan baseDelay = TimeSpan.FromMilliseconds(Math.Min(
                TimeSpan.FromDays(1).TotalMilliseconds,
                delaySeconds * 1000d));
            // The offset is computed for the attempt about to be counted, which is Attempts plus
            // one.
            double offset = NextReconnectOffset(_reconnectController.Attempts + 1);
            ReconnectBackoffSchedule schedule = _reconnectController.Schedule(
                baseDelay,
                DateTimeOffset.UtcNow,
                offset);

            // Reusa o timer em vez de recriar: reajuste o Interval e reinicie.
            if (context.timerReconnect != null && !context.IsDisposed)
            {
                // The interval is never below 1000 ms, whatever the schedule says. Stop then Start
                // restarts the countdown from now with the new interval.
                context.timerReconnect.Interval = Math.Max(
                    1000d,
                    schedule.Delay.TotalMilliseconds);
                context.timerReconnect.Stop();
                context.timerReconnect.Start();
            }

            Logger.Warning(
                string.Format("{0}: tentativa {1} falhou", context.LoginName ?? string.Empty, schedule.Attempts)
                + string.Format("; reagendando em {0:F0}s (rateLimit={1}, razao: {2}).", schedule.Delay.TotalSeconds, schedule.RateLimited, lastReason));
            return schedule;
        }

        /// <summary>
        /// Calcula um offset pseudoaleatorio em [0, 1] por conta e tentativa para espalhar
        /// os reconnects de varias contas.
        /// </summary>
        private double NextReconnectOffset(int attempt)
        {
            // A 17/31 hash over the key, the attempt and the current tick count; int overflow
            // wraps in the default unchecked context. Widening to long before Abs keeps
            // int.MinValue from throwing. A hash of 123456789 leaves 4445 modulo 10001, giving
            // 0.4445. Because TickCount is mixed in, the same account and attempt give different
            // offsets at different times.
            int hash = 17;
            string key = context.UniqueId ?? context.LoginName ?? string.Empty;
            for (int i = 0; i < key.Length; i++)
            {
                hash = hash * 31 + key[i];
            }
            hash = hash * 31 + attempt;
            hash = hash * 31 + Environment.TickCount;
            return Math.Abs((long)hash) % 10001L / 10000d;
        }

        private CancellationTokenSource PrepareConnectCancellation()
        {
            // The previous source is cancelled but not disposed; its own attempt disposes it in
            // FinishConnectCancellation.
            lock (_connectionSync)
            {
                if (_activeCts != null)
                {
                    _activeCts.Cancel();
                }

                _activeCts = new CancellationTokenSource();
                return _activeCts;
            }
        }

        private void FinishConnectCancellation(CancellationTokenSource cts)
        {
            if (cts == null)
            {
                return;
            }

            lock (_connectionSync)
            {
                // Clears the field only if no newer attempt has replaced it, so finishing an old
                // attempt cannot drop the active one's source. The source is disposed either way.
                if (ReferenceEquals(_activeCts, cts))
                {
                    _activeCts = null;
                }
            }
            cts.Dispose();
        }

        private void CancelActiveConnect()
        {
            lock (_connectionSync)
            {
                if (_activeCts != null)
                {
                    // If the source was already disposed, Cancel throws and the stale reference is
                    // dropped.
                    try
                    {
                        _activeCts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        _activeCts = null;
                    }
                }
            }
        }

        /// <summary>
        /// Cancela o reconnect pendente. Chamado por paths de login manual/external
        /// para descartar o retry que estava aguardando antes.
        /// </summary>
        private void CancelReconnect()
        {
            // Resets the attempt counter as well as stopping the timer, so the retry limit counts
            // from zero again.
            _reconnectController.Reset();
            if (context.timerReconnect != null)
            {
                context.timerReconnect.Stop();
            }
        }

        private void ResumePendingCombat()
        {
            // The cheap checks come first. The flag stays set when the account is disabled, not
            // connected to the game server or already fighting, so a later call can still resume.
            if (Volatile.Read(ref _pendingCombatResumeAfterEnter) == 0 || !context.isEnabled
                || !context.isGSConnected || context.isInCombat)
            {
                return;
            }

            // Exchange lets only one concurrent caller start combat.
            if (Interlocked.Exchange(ref _pendingCombatResumeAfterEnter, 0) != 0)
            {
                Logger.Info("OnEnterWorld concluido. Reiniciando combate autonomo...");
                context.StartCombat();
            }
        }
    }
}
