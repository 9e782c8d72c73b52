/*
 * Keeps the account contexts in a list whose entries are matched by ordinal UniqueId, and notifies
 * subscribers when an account is added or removed. Add and Remove hold _gate across both the list
 * change and the event, so notifications follow the order of the changes. The list itself is
 * locked separately through _accounts, so TryGet and Snapshot take only that inner lock. Raise
 * calls each handler on its own and logs any exception, so one failing subscriber does not stop
 * the others or change the return value.
 */
using System;
using System.Collections.Generic;
using VeldaLin.Localization;

namespace VeldaLin
{
    /// <summary>
    /// Owns the live list of account contexts.
    ///
    /// Mutations are serialized by a lock. Enumeration never exposes the backing list, so a caller
    /// iterating keeps a valid snapshot while accounts are added or removed.
    /// </summary>
    public sealed class AccountRegistry : IAccountRegistry
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Also serves as the lock object for reads; lookups are a linear search.
        /// </summary>
        private readonly List<IAccountContext> _accounts = new List<IAccountContext>();

        public event Action<IAccountContext> Added;
        public event Action<IAccountContext> Removed;

        public bool Add(IAccountContext account)
        {
            // A null account is rejected before any lock is taken.
            if (account == null)
                throw new ArgumentNullException(BooleanParsing.S());

            lock (_gate)
            {
                lock (_accounts)
                {
                    // A duplicate id returns false and raises no event.
                    if (IndexOf(account.UniqueId) >= 0)
                        return false;
                    _accounts.Add(account);
                }
                // Raised after the inner lock is released but still under _gate, so a handler that
                // calls TryGet or Snapshot sees the new account.
                Raise(Added, account);
                return true;
            }
        }

        public bool Remove(string uniqueId)
        {
            lock (_gate)
            {
                IAccountContext removed;
                lock (_accounts)
                {
                    // With no match the method returns false without raising Removed.
                    var i = IndexOf(uniqueId);
                    if (i < 0)
                        return false;
                    // The context is captured before RemoveAt so that handlers receive the removed
                    // account.
                    removed = _accounts[i];
                    _accounts.RemoveAt(i);
                }
                Raise(Removed, removed);
                return true;
            }
        }

        public bool TryGet(string uniqueId, out IAccountContext account)
        {
            lock (_accounts)
            {
                var i = IndexOf(uniqueId);
                account = i < 0 ? null : _accounts[i];
                return account != null;
            }
        }

        public IReadOnlyList<IAccountContext> Snapshot()
        {
            // ToArray copies the list, so later adds and removes do not change the result.
            lock (_accounts)
                return _accounts.ToArray();
        }

        private int IndexOf(string uniqueId)
        {
            // Reads _accounts without locking itself; every caller already holds the _accounts
            // lock.
            for (int i = 0; i < _accounts.Count; i++)
            {
                // Ordinal comparison, so "Acc" and "acc" are separate accounts.
                if (string.Equals(_accounts[i].UniqueId, uniqueId, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        private static void Raise(Action<IAccountContext> handler, IAccountContext account)
        {
            if (handler == null)
                return;

            // Each subscriber is called separately, so an exception in one still lets the later
            // ones run.
            foreach (var subscriber in handler.GetInvocationList())
            {
                try { ((Action<IAccountContext>)subscriber)(account); }
                catch (Exception ex) { Logger.Error(BooleanParsing.abv() + ex, BooleanParsing.abW(), BooleanParsing.abw()); }
            }
        }
    }
}
