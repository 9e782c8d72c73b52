/*
 * Keeps a WPF-bound list of account contexts and the account registry in agreement in both
 * directions. Edits made through the collection's insert, remove, set and clear overrides first
 * make the matching registry call inside ChangeRegistry. ChangeRegistry records the account in
 * _changing so that OnRegistryChanged ignores the Added or Removed event the call raises. Changes
 * that start in the registry arrive through that handler and are queued to the dispatcher when
 * raised on another thread. Follow then applies them through the base-class members, so they never
 * loop back into the registry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using VeldaLin;

namespace VeldaLin.Services
{
    /// <summary>
    /// Dispatcher-owned UI collection. Mutations request registry changes; registry notifications
    /// reconcile the collection without creating a circular update.
    /// </summary>
    internal sealed class AccountViewCollection : ObservableCollection<AccountContext>
    {
        private readonly IAccountRegistry _registry;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// The account whose registry change this collection is making right now. It is saved and
        /// restored around each change so nested calls unwind correctly, and OnRegistryChanged
        /// compares it by reference to drop the echo of that change.
        /// </summary>
        private IAccountContext _changing;

        /// <summary>Binds the collection to its registry before returning it to WPF.</summary>
        public AccountViewCollection(IAccountRegistry registry, Dispatcher dispatcher)
        {
            _registry = registry;
            _dispatcher = dispatcher;
            // Both events share one handler because Follow decides what to do by asking the
            // registry, not by which event fired. The registry holds these delegates, and so this
            // collection, for as long as it lives.
            registry.Added += OnRegistryChanged;
            registry.Removed += OnRegistryChanged;
        }

        /// <summary>Append a new account to both the UI collection and registry.</summary>
        protected override void InsertItem(int index, AccountContext item)
        {
            // The registry is updated before the list, so if Add throws or refuses a duplicate, the
            // item never appears in the UI list.
            bool added = false;
            ChangeRegistry(item, () => added = _registry.Add(item));
            if (added) base.InsertItem(index, item);
        }

        /// <summary>Remove accounts through the registry so headless wrappers stay in sync.</summary>
        protected override void RemoveItem(int index)
        {
            AccountContext item = this[index];
            // The index is read before the registry call, and the list entry is removed only after
            // the registry removal returns without throwing.
            ChangeRegistry(item, () => _registry.Remove(item.UniqueId));
            base.RemoveItem(index);
        }

        /// <summary>Replacement is modeled as remove-plus-add to emit correct registry events.</summary>
        protected override void SetItem(int index, AccountContext item)
        {
            // Calls the overridden members rather than the base ones, so the old account is
            // removed from the registry and the new one is added, each with its own echo
            // suppression.
            RemoveItem(index);
            InsertItem(index, item);
        }

        /// <summary>Clear both models so WPF selection and bindings cannot point at stale accounts.</summary>
        protected override void ClearItems()
        {
            // The echo of each registry removal is skipped, so the list is not changed while it is
            // being enumerated. base.ClearItems then empties it in one step.
            foreach (AccountContext item in this)
                ChangeRegistry(item, () => _registry.Remove(item.UniqueId));
            base.ClearItems();
        }

        private void ChangeRegistry(IAccountContext item, Action change)
        {
            // previous is restored in finally, so a throwing registry call cannot leave _changing
            // set and silence later events for that account.
            IAccountContext previous = _changing;
            _changing = item;
            try { change(); }
            finally { _changing = previous; }
        }

        private void OnRegistryChanged(IAccountContext context)
        {
            // Contexts that are not AccountContext instances cannot be shown in this list and are
            // ignored.
            AccountContext account = context as AccountContext;
            if (account == null) return;
            // An event raised on another thread is queued to the dispatcher without the _changing
            // check. Follow compares registry and list state, so a late echo of the collection's
            // own change finds nothing to do.
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke((Action)(() => Follow(account)));
                return;
            }
            // The reference check drops only the echo of the change in progress; registry changes
            // for any other account pass through.
            if (!ReferenceEquals(account, _changing)) Follow(account);
        }

        private void Follow(AccountContext account)
        {
            // Reconciles against the registry's current state rather than the event kind. An
            // account that is registered but not listed is appended at the end, and one that is
            // listed but no longer registered is removed. Any other combination, such as a queued
            // event already overtaken, does nothing.
            bool registered = _registry.TryGet(account.UniqueId, out _);
            int existingIndex = IndexOf(account);
            if (registered && existingIndex < 0) base.InsertItem(Count, account);
            else if (!registered && existingIndex >= 0) base.RemoveItem(existingIndex);
        }
    }
}
