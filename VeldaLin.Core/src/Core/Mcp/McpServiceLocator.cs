/*
 * Holds replaceable delegates that tool code uses to list and find accounts. UseRegistry sets two
 * of them from one registry, so it must run before tools call GetAccounts or FindAccount.
 * GetAccountAlias keeps whatever value a caller assigns. Accounts is the program's account service,
 * which tools open accounts through; the program sets it when it starts the MCP server.
 */
namespace VeldaLin.Core.Mcp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Static access point for MCP tool implementations living in Core so they
    /// can resolve accounts.
    /// </summary>
    public static class McpServiceLocator
    {
        public static Func<IAccountContext, string> GetAccountAlias { get; set; }

        public static Func<string, IAccountContext> FindAccount { get; set; }

        public static Func<IEnumerable<IAccountContext>> GetAccounts { get; set; }

        public static AccountService Accounts { get; set; }

        public static void UseRegistry(IAccountRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(Tw.D(7053, 29919));
            // Disposed accounts are left out, and ToArray copies the result, so each call returns
            // a fixed list.
            GetAccounts = () => registry.Snapshot().Where(c => !c.IsDisposed).ToArray();
            FindAccount = c =>
            {
                // The name is wrapped in a one-entry argument dictionary so the resolver's normal
                // lookup is reused, and its detail text is discarded.
                return McpAccountResolver.Resolve(new Dictionary<string, object> { [Tw.D(7022, 29790)] = c }, out _);
            };
        }
    }
}
