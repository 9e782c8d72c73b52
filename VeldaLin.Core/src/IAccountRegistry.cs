/*
 * The live list of account contexts that the account service, the MCP locator and the WPF account
 * list share. AccountRegistry is the implementation.
 */
using System;
using System.Collections.Generic;

namespace VeldaLin
{
    public interface IAccountRegistry
    {
        event Action<IAccountContext> Added;
        event Action<IAccountContext> Removed;

        /// <summary>False, with no event, when an account with the same UniqueId is already listed.</summary>
        bool Add(IAccountContext account);
        bool Remove(string uniqueId);
        bool TryGet(string uniqueId, out IAccountContext account);
        IReadOnlyList<IAccountContext> Snapshot();
    }
}
