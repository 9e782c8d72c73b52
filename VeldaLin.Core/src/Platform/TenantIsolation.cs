/*
 * Data-isolation mode for accounts of different tenants sharing one process. While Enforced is
 * set, nothing that could carry one tenant's data to another is shared: Logger, for one, binds no
 * per-character log files, and bot-to-bot frames reach only accounts of the sender's tenant. Off
 * unless the host turns it on.
 */
using System;

namespace VeldaLin.Platform
{
    public static class TenantIsolation
    {
        public static bool Enforced { get; set; }

        /// <summary>Whether data of senderTenant may reach an account of receiverTenant.</summary>
        public static bool CanShare(string senderTenant, string receiverTenant)
        {
            return !Enforced || string.Equals(senderTenant, receiverTenant, StringComparison.Ordinal);
        }
    }
}
