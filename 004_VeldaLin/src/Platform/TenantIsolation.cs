/*
 * Data-isolation mode for accounts of different tenants sharing one process. While Enforced is
 * set, nothing that could carry one tenant's data to another is shared: Logger, for one, binds no
 * per-character log files. Off unless the host turns it on.
 */
namespace VeldaLin.Platform
{
    public static class TenantIsolation
    {
        public static bool Enforced { get; set; }
    }
}
