/*
 * Keeps one account's friend list keyed by character id, a case-insensitive set of contact names
 * and at most one pending friend invite, all guarded by a single lock. Every mutation raises
 * Changed after that lock is released. Incoming friend entries pass through MergeMetadata, so an
 * update that lacks a level keeps the class and level already known. An invite stored by
 * SetPendingRequest is live for 15 seconds on the injected tick source, and both PendingRequester
 * and Answer check that deadline. A one-shot timer raises Changed just after expiry so listeners
 * can redraw.
 */
using VeldaLin.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace VeldaLin
{
    /// <summary>Thread-safe per-account social state with 15s invite expiry.</summary>
    public sealed class FriendService : IFriendService
    {
        /// <summary>
        /// Used twice: in Stopwatch ticks for the deadline and in milliseconds for the timer.
        /// </summary>
        private const int QuestionTimeoutSeconds = 15;
        private readonly IAccountContext _context;
        private readonly Func<long> _ticks;
        private readonly object _gate = new object();
        private readonly Dictionary<int, FriendEntry> _friends = new Dictionary<int, FriendEntry>();
        private readonly HashSet<string> _contacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer _expiryTimer;
        private string _pendingRequester;
        /// <summary>
        /// Zero after Reset, so PendingRequester stays null until a new request sets a future
        /// deadline.
        /// </summary>
        private long _pendingDeadlineTicks;
        private Action _changed;

        /// <summary>
        /// The compare-exchange loop rereads and retries whenever another thread swapped the
        /// delegate between the read and the write, so concurrent subscribes and unsubscribes are
        /// never lost.
        /// </summary>
        public event Action Changed
        {
            add
            {
                Action original, observed = _changed;
                do { original = observed; observed = Interlocked.CompareExchange(ref _changed, (Action)Delegate.Combine(original, value), original); } while (!ReferenceEquals(observed, original));
            }
            remove
            {
                Action original, observed = _changed;
                do { original = observed; observed = Interlocked.CompareExchange(ref _changed, (Action)Delegate.Remove(original, value), original); } while (!ReferenceEquals(observed, original));
            }
        }

        public FriendService(IAccountContext context)
            : this(context, Stopwatch.GetTimestamp)
        {
        }

        internal FriendService(IAccountContext context, Func<long> ticks)
        {
            _context = context;
            _ticks = ticks;
            // The timer is created disarmed; only SetPendingRequest arms it.
            _expiryTimer = new Timer(DeadlineElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public FriendEntry[] Snapshot()
        {
            lock (_gate)
                return _friends.Values.OrderByDescending(f => f.IsOnline).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Uses the first entry whose name matches ignoring case, and returns false for an empty
        /// name or an unknown one.
        /// </summary>
        public bool IsOfflineFriend(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            lock (_gate)
                foreach (var friend in _friends.Values)
                    if (string.Equals(friend.Name, name, StringComparison.OrdinalIgnoreCase))
                        return !friend.IsOnline;
            return false;
        }

        public string PendingRequester
        {
            // After the deadline this returns null even though the field still holds the name,
            // because nothing clears it on expiry.
            get { lock (_gate) return _ticks() < _pendingDeadlineTicks ? _pendingRequester : null; }
        }

        public void Replace(IEnumerable<FriendEntry> friends)
        {
            lock (_gate)
            {
                // The old entries are copied before clearing so MergeMetadata can still read their
                // levels; friends missing from the new list are dropped, and for a repeated id the
                // last entry wins.
                var existing = new Dictionary<int, FriendEntry>(_friends);
                _friends.Clear();
                foreach (var friend in friends)
                    _friends[friend.CharacterId] = MergeMetadata(existing, friend);
            }

            _changed?.Invoke();
        }

        private static FriendEntry MergeMetadata(Dictionary<int, FriendEntry> existing, FriendEntry incoming)
        {
            FriendEntry previous;
            // For example, stored level 40 and incoming level 0 yield an entry with the incoming
            // name and online flag but the stored class and level 40.
            if (incoming.Level <= 0 && existing.TryGetValue(incoming.CharacterId, out previous) && previous.Level != 0)
                return new FriendEntry(incoming.CharacterId, incoming.Name, incoming.IsOnline, previous.ClassId, previous.Level);
            return incoming;
        }

        public string[] Contacts()
        {
            lock (_gate) return _contacts.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public void ReplaceContacts(IEnumerable<string> names)
        {
            lock (_gate)
            {
                _contacts.Clear();
                // UnionWith uses the set's case-insensitive comparer, so names differing only in
                // case collapse to one entry.
                _contacts.UnionWith(names);
            }

            _changed?.Invoke();
        }

        public void UpdateContact(string name, bool remove = false)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;
            lock (_gate)
                if (remove)
                    _contacts.Remove(name);
                else
                    _contacts.Add(name);

            // Changed is raised even when the add or remove changed nothing.
            _changed?.Invoke();
        }

        public void Update(FriendEntry friend, bool remove = false)
        {
            lock (_gate)
                if (remove)
                    _friends.Remove(friend.CharacterId);
                else
                    _friends[friend.CharacterId] = MergeMetadata(_friends, friend);

            _changed?.Invoke();
        }

        /// <summary>
        /// Status updates apply only to friends already listed; an unknown id returns with no
        /// event.
        /// </summary>
        public void ObserveStatus(FriendEntry friend)
        {
            lock (_gate)
                if (!_friends.ContainsKey(friend.CharacterId))
                    return;
                else
                    _friends[friend.CharacterId] = MergeMetadata(_friends, friend);

            _changed?.Invoke();
        }

        public void SetPendingRequest(string name)
        {
            lock (_gate)
            {
                _pendingRequester = name;
                // For example, with a Frequency of 10,000,000 the deadline lies 150,000,000 ticks
                // ahead.
                _pendingDeadlineTicks = _ticks() + QuestionTimeoutSeconds * Stopwatch.Frequency;
            }

            // The timer fires at 15.1 seconds, after the deadline, so handlers reading
            // PendingRequester then see null; a new request replaces the earlier due time.
            _expiryTimer.Change(QuestionTimeoutSeconds * 1000 + 100, Timeout.Infinite);
            _changed?.Invoke();
        }

        public bool Answer(string expectedRequester, bool accept)
        {
            lock (_gate)
            {
                // The name check uses ordinal, case-sensitive equality, unlike the contact set.
                if (!_context.isInGame || string.IsNullOrEmpty(expectedRequester) || expectedRequester != _pendingRequester || _ticks() >= _pendingDeadlineTicks)
                    return false;
                // Clearing the requester under the lock makes a second Answer for the same invite
                // fail; the send then happens outside the lock.
                _pendingRequester = null;
            }

            _context.Send.RequestAnswerFriendInvite(accept ? 1 : 0, true);
            _changed?.Invoke();
            return true;
        }

        public void Reset()
        {
            lock (_gate)
            {
                _friends.Clear();
                _contacts.Clear();
                _pendingRequester = null;
                _pendingDeadlineTicks = 0;
            }

            // Disarms any pending expiry so no late Changed follows the reset.
            _expiryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _changed?.Invoke();
        }

        /// <summary>
        /// Only notifies; expiry itself is enforced by the deadline checks.
        /// </summary>
        private void DeadlineElapsed(object state)
        {
            _changed?.Invoke();
        }
    }
}
