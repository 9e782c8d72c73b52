/*
 * Bounded name resolution and TCP connect for Connect. Both honour the attempt's cancellation
 * token: a cancel surfaces as OperationCanceledException (Connect's filtered catch), a run past
 * the time limit as TimeoutException, and a refused or unreachable endpoint as the
 * SocketException of the connect, which Connect reports as a failed attempt.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VeldaLin.Network
{
    public static class NetworkConnectHelper
    {
        /// <summary>
        /// Returns the IPv4 address of host. A literal address is used as it is, without DNS;
        /// a name is looked up within the timeout and its first IPv4 address is taken.
        /// </summary>
        public static IPAddress ResolveIp(string host, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("No server host is set.", nameof(host));
            }

            host = host.Trim();
            if (IPAddress.TryParse(host, out IPAddress literal))
            {
                if (literal.AddressFamily == AddressFamily.InterNetwork || literal.IsIPv4MappedToIPv6)
                {
                    return literal.MapToIPv4();
                }
                throw new ArgumentException("Only IPv4 server addresses are supported: " + host + ".", nameof(host));
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellationToken)
                    .WaitAsync(timeout, cancellationToken).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("Resolving " + host + " took longer than " + timeout.TotalSeconds + " s.");
            }

            IPAddress address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            return address;
        }

        /// <summary>
        /// Connects sock to endPoint, giving up after timeout or when the token is cancelled.
        /// isLoginStage only names the server in the timeout message.
        /// </summary>
        public static void ConnectSocketToEndPoint(Socket sock, IPEndPoint endPoint, TimeSpan timeout, CancellationToken cancellationToken, bool isLoginStage)
        {
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                limit.CancelAfter(timeout);
                try
                {
                    sock.ConnectAsync(endPoint, limit.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException((isLoginStage ? "Login Server" : "Game Server") + " " + endPoint
                        + " did not answer within " + timeout.TotalSeconds + " s.");
                }
            }
        }
    }
}
