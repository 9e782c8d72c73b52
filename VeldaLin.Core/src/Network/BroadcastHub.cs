/*
 * Delivers broadcast packets to every eligible account in the process. Send puts a framed packet
 * into each matching account's mailbox and, when some account opts into network broadcast, also
 * sends it as UDP to NetworkBroadcastAddress. The first Register starts one background thread that
 * receives UDP datagrams on the broadcast port and passes them through the same FanOut filter. The
 * registration array is replaced copy-on-write under gate and read without locking through
 * Volatile, so FanOut always walks a stable snapshot. When the table empties, the listener clears
 * listenerStarted and exits, so the next Register starts a fresh thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using VeldaLin.Events;
using VeldaLin.Platform;

namespace VeldaLin.Network
{
    /// <summary>
    /// One process-wide broadcast listener shared by every account (the "hub"). Opens a single UDP
    /// socket on Connect.BROADCAST_PORT and fans each datagram out to every registered account's
    /// own BroadcastMailbox.
    /// </summary>
    public static class BroadcastHub
    {
        private sealed class Registration
        {
            public readonly IAccountContext Context;
            public readonly BroadcastMailbox Mailbox;

            public Registration(IAccountContext context, BroadcastMailbox mailbox)
            {
                Context = context;
                Mailbox = mailbox;
            }
        }

        private static readonly object gate = new object();
        /// <summary>
        /// Never modified after publication: writers build a new array under gate and publish it
        /// with Volatile.Write, and readers take Volatile.Read snapshots without locking.
        /// </summary>
        private static Registration[] registrations = new Registration[0];
        /// <summary>
        /// True from the moment Register launches the thread until Listen clears it under gate,
        /// either on a normal exit or after an unexpected exception.
        /// </summary>
        private static bool listenerStarted = false;
        /// <summary>
        /// Created lazily by the first network Send and bound to an ephemeral port; sendClientPort
        /// keeps that port for IsOwnSendEcho, and 0 means nothing has been sent yet.
        /// </summary>
        private static UdpClient sendClient = null;
        private static int sendClientPort = 0;

        /// <summary>Where network broadcasts go: the LAN broadcast address, or another address a run points it at.</summary>
        public static IPAddress NetworkBroadcastAddress { get; set; } = IPAddress.Broadcast;

        /// <summary>Bounded per-account inbox: oldest drops when full.</summary>
        private const int MAILBOX_CAPACITY = 2048;

        internal static int RegistrationCount => Volatile.Read(ref registrations).Length;

        public static BroadcastMailbox Register(IAccountContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            BroadcastMailbox mailbox = new BroadcastMailbox(MAILBOX_CAPACITY);

            lock (gate)
            {
                // Grows by exactly one slot: with 2 registrations, grown has length 3, the old two
                // are copied, and the new registration lands at index 2.
                Registration[] grown = new Registration[registrations.Length + 1];
                Array.Copy(registrations, grown, registrations.Length);
                grown[grown.Length - 1] = new Registration(context, mailbox);
                Volatile.Write(ref registrations, grown);

                // Listen checks for an empty table and clears this flag inside one lock on gate,
                // so a concurrent Register either finds the listener still running or starts a new
                // one.
                if (!listenerStarted)
                {
                    listenerStarted = true;
                    // Pin the hub's long-lived background thread to "no account" so a
                    // caller-installed ambient log scope never leaks into it.
                    using (Logger.BeginAccountScope(null))
                    {
                        // A background thread does not keep the process alive at shutdown.
                        Thread listenerThread = new Thread(Listen)
                        {
                            IsBackground = true,
                            Name = "BroadcastHub"
                        };
                        listenerThread.Start();
                    }
                }

            }

            return mailbox;
        }

        /// <summary>Removes the mailbox from the registration table and disposes it.</summary>
        public static void Unregister(BroadcastMailbox mailbox)
        {
            if (mailbox == null)
                return;

            lock (gate)
            {
                // Matching is by mailbox reference; a mailbox that was never registered leaves the
                // contents unchanged, but it is still disposed below.
                List<Registration> remaining = new List<Registration>(registrations.Length);
                foreach (Registration registration in registrations)
                {
                    if (!ReferenceEquals(registration.Mailbox, mailbox))
                        remaining.Add(registration);
                }

                Volatile.Write(ref registrations, remaining.ToArray());
            }

            // Disposed outside the lock; a FanOut still holding an older snapshot may call Enqueue
            // on it, which then returns without queuing.
            mailbox.Dispose();
        }

        public static void Send(byte[] framedPacket, string tenantId = null)
        {
            if (framedPacket == null)
                return;

            // Local delivery always happens first; the UDP send happens only when
            // BotToBotNetworkBroadcast approves it.
            FanOut(framedPacket, tenantId);

            if (!BotToBotNetworkBroadcast())
                return;

            try
            {
                UdpClient client;
                // Creating the client under gate lets concurrent senders share one socket, while
                // the send itself runs outside the lock.
                lock (gate)
                {
                    if (sendClient == null)
                    {
                        sendClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                        sendClientPort = ((IPEndPoint)sendClient.Client.LocalEndPoint).Port;
                    }
                    client = sendClient;
                }
                client.Send(framedPacket, framedPacket.Length, NetworkBroadcastAddress.ToString(), Connect.BROADCAST_PORT);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The packet has already been delivered to local mailboxes, so a network failure
                // is only logged at debug level.
                Logger.Debug("[Send] UDP network is not available" + e.Message);
            }
        }

        internal static void FanOut(byte[] packet, string senderTenantId = null)
        {
            Registration[] snapshot = Volatile.Read(ref registrations);
            foreach (Registration registration in snapshot)
            {
                IAccountContext context = registration.Context;
                // Skips accounts that are disposed, have no options, or have bot-to-bot
                // communication disabled. Datagrams from the network arrive with a null sender
                // tenant and are still filtered by CanShare.
                if (context.IsDisposed || context.options == null || !context.options.EnableBotToBotComm)
                    continue;
                if (!TenantIsolation.CanShare(senderTenantId, context.TenantId))
                    continue;

                registration.Mailbox.Enqueue(packet);
            }
        }

        internal static bool BotToBotNetworkBroadcast()
        {
            // Enforced tenant isolation shuts off network traffic in both directions: Send skips
            // the UDP send, and Listen closes its socket.
            if (TenantIsolation.Enforced)
                return false;

            foreach (Registration registration in Volatile.Read(ref registrations))
            {
                IAccountContext context = registration.Context;
                Services.OptionModel options = context.options;
                // One qualifying account is enough; with three accounts where only one has both
                // flags set, the result is true.
                if (!context.IsDisposed && options != null && options.EnableBotToBotComm && options.BotToBotNetworkBroadcast)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Listen()
        {
            Socket socket = null;
            try
            {
                // A single receive buffer is reused, so each datagram is copied into an
                // exact-length array before mailboxes keep a reference to it.
                byte[] buffer = new byte[Connect.BUFFER_PACKET];

                while (true)
                {
                    lock (gate)
                    {
                        if (registrations.Length == 0)
                        {
                            listenerStarted = false;
                            break;
                        }
                    }

                    // While no account wants network broadcast, the socket is closed and the gate
                    // is re-checked once a second.
                    if (!BotToBotNetworkBroadcast())
                    {
                        if (socket != null)
                        {
                            socket.Close();
                            socket = null;
                        }

                        Thread.Sleep(1000);
                        continue;
                    }

                    if (socket == null)
                    {
                        // OpenSocket returns null on failure, and binding is retried every 5
                        // seconds.
                        socket = OpenSocket();
                        if (socket == null)
                        {
                            Thread.Sleep(5000);
                            continue;
                        }
                    }

                    try
                    {
                        // Poll with a 250 ms timeout (microseconds) rather than blocking forever in
                        // ReceiveFrom: the process-wide listener should exit when the last account
                        // unregisters. On timeout we loop and re-check the registration count and the
                        // network-broadcast gate above.
                        if (!socket.Poll(250000, SelectMode.SelectRead))
                            continue;

                        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        int length = socket.ReceiveFrom(buffer, ref remote);
                        // Datagrams shorter than 3 bytes cannot carry the opcode that BRParser
                        // reads at index 2.
                        if (length < 3 || IsOwnSendEcho((IPEndPoint)remote))
                            continue;

                        byte[] packet = new byte[length];
                        Buffer.BlockCopy(buffer, 0, packet, 0, length);

                        FanOut(packet, null);
                    }
                    catch (SocketException)
                    {
                        // A receive error pauses briefly and retries, while
                        // ObjectDisposedException ends the loop.
                        System.Threading.Thread.Sleep(250);
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Error(e.Message + Environment.NewLine + e.StackTrace);
                lock (gate)
                {
                    // Clearing the flag after an unexpected failure lets the next Register start a
                    // new listener; the finally block closes the socket.
                    listenerStarted = false;
                }
            }
            finally
            {
                socket?.Close();
            }
        }

        private static Socket OpenSocket()
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Any, Connect.BROADCAST_PORT));
                return socket;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Logger.Warning("[BroadcastHub] UDP network not available." + e.Message);
                // A socket that was created but failed to bind is closed before null is returned.
                socket?.Close();
                return null;
            }
        }

        //if the sender and the receiver ip+port is the same then we probably received our own packet
        private static bool IsOwnSendEcho(IPEndPoint remote)
        {
            int localPort = Volatile.Read(ref sendClientPort);
            // A port of 0 means this process has not sent anything, so no datagram can be its own
            // echo.
            if (localPort == 0 || remote.Port != localPort)
                return false;

            // A matching port alone is not enough, because another host may use the same port
            // number. The sender address must also be loopback or one of this machine's unicast
            // addresses.
            if (IPAddress.IsLoopback(remote.Address))
                return true;

            foreach (IPAddress localAddress in LocalAddresses())
            {
                if (localAddress.Equals(remote.Address))
                    return true;
            }

            return false;
        }

        private const int LOCAL_ADDRESS_TTL_MS = 60000;
        private static IPAddress[] cachedLocalAddresses = new IPAddress[0];
        private static long cachedLocalAddressesAtTicks = 0;

        private static IPAddress[] LocalAddresses()
        {
            long now = Environment.TickCount;
            // The difference is cast back to int unchecked so the elapsed time stays correct when
            // TickCount wraps. For example, cached at int.MaxValue-10 and read at int.MinValue+5,
            // the long difference is -4294967280, which becomes 16 ms as an int. An empty cache is
            // always refreshed.
            if (cachedLocalAddresses.Length > 0 && unchecked((int)(now - Interlocked.Read(ref cachedLocalAddressesAtTicks))) < LOCAL_ADDRESS_TTL_MS)
                return cachedLocalAddresses;

            List<IPAddress> addresses = new List<IPAddress>();
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                        addresses.Add(unicastAddress.Address);
                }
            }
            catch (NetworkInformationException)
            {
                // The previous cache, which may be empty, is returned and its timestamp is left
                // unchanged, so the next call tries again.
                return cachedLocalAddresses;
            }
            // The array reference is swapped rather than changed in place, so a concurrent reader
            // sees either the old array or the new one.
            cachedLocalAddresses = addresses.ToArray();
            Interlocked.Exchange(ref cachedLocalAddressesAtTicks, now);
            return cachedLocalAddresses;
        }
    }
}
