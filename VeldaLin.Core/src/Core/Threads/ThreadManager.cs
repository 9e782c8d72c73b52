/*
 * Process-wide threading choices. SharedNetworkWorkers makes an account's socket transport own the
 * read side of its socket (SocketPacketTransport.AttachSocket) instead of a per-account reader in
 * IAccountContext.binReader; the account's reader thread reads through whichever is set.
 */
namespace VeldaLin.Core.Threads
{
    public static class ThreadManager
    {
        public static bool SharedNetworkWorkers { get; set; }
    }
}
