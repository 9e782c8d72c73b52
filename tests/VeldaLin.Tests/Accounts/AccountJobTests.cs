/*
 * Exercises the account layer with in-memory doubles: AccountRegistry ordering and events,
 * AccountService loading, login, stop and close through TestHost and FakeConnection, login
 * failures, UnattendedLogin's handling of prompts, FriendService bookkeeping, the party-invite
 * task dictionary, and EventBus delivery. The service tests build their service with NewService,
 * which records every AccountStateChanged as "From>To" so a test can compare the whole sequence of
 * states. Server replies are simulated by setting FakeConnection.Answer, which runs inside LSLogin
 * and publishes events on the account's bus before the login call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using VeldaLin.Core.Threads;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.Events;
using VeldaLin.Platform;
using Xunit;

namespace VeldaLin.Tests.Accounts
{
    // Failing subscribers and rejected logins are logged, so these run with the Logger tests.
    [Collection("Logger")]
    public class AccountJobTests
    {
        /// <summary>
        /// Builds a service over a fresh registry, a TestHost and its own bus, and returns the host
        /// and the state list so tests can drive one and check the other. The handler appends under
        /// a lock so concurrent publications cannot interleave inside the list.
        /// </summary>
        private static (AccountService, TestHost, List<string>) NewService()
        {
            var bus = new EventBus();
            var states = new List<string>();
            bus.Subscribe<AccountStateChanged>(e => { lock (states) states.Add(e.From + ">" + e.To); });
            var host = new TestHost();
            return (new AccountService(new AccountRegistry(), host, bus), host, states);
        }

        [Fact]
        public void TheRegistryListsAccountsByIdAndReportsChangesInOrder()
        {
            var registry = new AccountRegistry();
            var seen = new List<string>();
            registry.Added += a => seen.Add("+" + a.UniqueId);
            // A throwing subscriber sits between two others; the expected sequence at the end
            // still contains "x seen" and "y seen", so the registry keeps calling the handlers
            // after one that fails.
            registry.Added += a => throw new InvalidOperationException("failing subscriber");
            registry.Added += a => seen.Add(a.UniqueId + " seen");
            registry.Removed += a => seen.Add("-" + a.UniqueId);
            var x = new AccountRuntime { UniqueId = "x" };
            var y = new AccountRuntime { UniqueId = "y" };

            Assert.True(registry.Add(x) && registry.Add(y));
            Assert.False(registry.Add(new AccountRuntime { UniqueId = "x" }));     // a duplicate id is refused
            Assert.False(registry.TryGet("X", out _));                              // ids are ordinal
            Assert.True(registry.TryGet("y", out var found) && found == y);
            // Taken before the removal, and still holding x afterwards, so a snapshot does not
            // change with the registry; both snapshots list accounts in the order they were added.
            var before = registry.Snapshot();
            Assert.True(registry.Remove("x"));
            Assert.False(registry.Remove("x"));
            Assert.Equal(new IAccountContext[] { x, y }, before);
            Assert.Equal(new IAccountContext[] { y }, registry.Snapshot());
            // All Added handlers for one account run before the next Add, and the refused
            // duplicate and the second, failing Remove raise no event.
            Assert.Equal(new[] { "+x", "x seen", "+y", "y seen", "-x" }, seen);
        }

        [Fact]
        public async Task AnAccountIsLoadedThroughItsHostStartedStoppedAndClosed()
        {
            var (service, host, states) = NewService();
            string path = "accounts/" + Guid.NewGuid().ToString("N") + ".xml";
            // The gate holds CreateAsync before it reaches Configs.Add, so the first load stays
            // pending while the next call is made.
            host.Gate = new TaskCompletionSource<bool>();
            var loading = service.LoadAsync(new AccountConfigSource(path));
            // TestHost has not claimed the path yet, so this refusal comes from the service seeing
            // a load of the same path already in progress.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoadAsync(new AccountConfigSource(path)));
            host.Gate.SetResult(true);
            var account = await loading;
            // After the load completes the same path is refused again; TestHost's Configs now also
            // holds it.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoadAsync(new AccountConfigSource(path)));
            string id = account.UniqueId;

            var connection = (FakeConnection)account.Connection;
            // Publishing AccountConnecting gives the Loaded>Connecting transition, and setting
            // isInGame before AccountEnteredWorld gives Connecting>InGame in the expected list
            // below.
            connection.Answer = a =>
            {
                a.EventBus.Publish(new AccountConnecting(a.LoginName, "Login Server"));
                a.isInGame = true;
                a.EventBus.Publish(new AccountEnteredWorld());
            };
            Assert.True((await service.LoginAsync(id, TimeSpan.FromSeconds(10))).Succeeded);
            // "hero" and "pw" are the credentials TestHost puts into every account's options.
            Assert.Equal("hero:pw", connection.Logins.Single());

            account.isInGame = false;                   // dropped, with a reconnect scheduled
            account.timerReconnect.Interval = 60000;
            account.timerReconnect.Start();
            account.EventBus.Publish(new AccountLoggedOut());
            account.EventBus.Publish(new AccountConnecting("hero", "Login Server"));
            // With the reconnect timer running, the drop leads to Reconnecting; the expected list
            // shows InGame going straight to Reconnecting with no Loaded in between.
            Assert.Equal(AccountState.Reconnecting, service.GetState(id));

            // Stopping from Reconnecting passes through Stopping back to Loaded, marks the logout
            // as manual and stops the pending reconnect.
            await service.StopAsync(id);
            Assert.True(account.isLogutManual && !account.timerReconnect.Enabled);
            // Closing a loaded account also passes through Stopping; afterwards the account is
            // disposed, gone from the registry and released to the host once, while GetState still
            // answers Closed for the unknown id.
            Assert.True(await service.CloseAsync(id));
            Assert.True(account.IsDisposed);
            Assert.Empty(service.Accounts.Snapshot());
            Assert.Equal(AccountState.Closed, service.GetState(id));
            Assert.Equal(new[] { "registered", "released" }, host.Log);
            // Closed is also the starting state of a new account, as the first recorded transition
            // Closed>Loaded shows.
            Assert.Equal(new[] { "Closed>Loaded", "Loaded>Connecting", "Connecting>InGame", "InGame>Reconnecting",
                "Reconnecting>Stopping", "Stopping>Loaded", "Loaded>Stopping", "Stopping>Closed" }, states);
        }

        [Fact]
        public async Task ALoginFailsWithoutCredentialsWithTheRejectionOrOnTimeout()
        {
            var (service, _, _) = NewService();
            var account = await service.LoadAsync(null);
            var connection = (FakeConnection)account.Connection;

            // Without a password the login fails at once as MissingCredentials, not retryable, and
            // LSLogin is never called.
            account.options.Password = null;
            var result = await service.LoginAsync(account.UniqueId, TimeSpan.FromSeconds(10));
            Assert.Equal((LoginFailureKind.MissingCredentials, false), (result.Failure, result.Retryable));
            Assert.Empty(connection.Logins);

            account.options.Password = "pw";
            // The rejection's kind, reason and retryable flag are passed through unchanged into
            // the login result.
            connection.Answer = a => a.EventBus.Publish(new LoginRejected(LoginFailureKind.Network, "refused", true));
            result = await service.LoginAsync(account.UniqueId, TimeSpan.FromSeconds(10));
            Assert.Equal((LoginFailureKind.Network, "refused", true), (result.Failure, result.Reason, result.Retryable));

            connection.Answer = null;
            // With no Answer nothing completes the login, so after the 200 ms limit the result is
            // a retryable Timeout.
            result = await service.LoginAsync(account.UniqueId, TimeSpan.FromMilliseconds(200));
            Assert.Equal((LoginFailureKind.Timeout, true), (result.Failure, result.Retryable));
        }

        [Fact]
        public async Task AFailedRegistrationReleasesTheAccountAndItsPath()
        {
            var (service, host, _) = NewService();
            string path = "accounts/" + Guid.NewGuid().ToString("N") + ".xml";
            // Registered throws after the host has built the account; the host log then shows a
            // release as well, and TestHost.Release drops the path from Configs, which is why the
            // same path loads again at the end.
            host.FailRegistration = true;
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoadAsync(new AccountConfigSource(path)));
            Assert.Empty(service.Accounts.Snapshot());
            Assert.Equal(new[] { "registered", "released" }, host.Log);

            host.FailRegistration = false;
            Assert.NotNull(await service.LoadAsync(new AccountConfigSource(path)));
        }

        [Fact]
        public async Task AnUnattendedLoginTurnsAPromptIntoARejectionAndALogout()
        {
            var (service, _, _) = NewService();
            var account = await service.LoadAsync(null);
            var connection = (FakeConnection)account.Connection;
            var rejected = new List<LoginFailureKind>();
            account.EventBus.Subscribe<LoginRejected>(e => rejected.Add(e.Kind));
            // Attach returns a disposable; while it is held, prompts that need a person become
            // LoginRejected events and a logout.
            using (UnattendedLogin.Attach(account))
            {
                // A character-selection prompt during login ends it as CharacterSelectionRequired,
                // not retryable, with the logout marked manual and issued once.
                connection.Answer = a => a.EventBus.Publish(new CharacterSelectionReceived());
                var result = await service.LoginAsync(account.UniqueId, TimeSpan.FromSeconds(10));
                Assert.Equal((LoginFailureKind.CharacterSelectionRequired, false), (result.Failure, result.Retryable));
                Assert.True(account.isLogutManual);
                Assert.Equal(1, connection.Logouts);

                var ui = new QueuedUiThread();          // with a UI thread the logout is posted to it
                account.UiThread = ui;
                account.EventBus.Publish(new ServerSelectionRequested());
                // The logout has only been posted, so the count stays at 1 until RunPosted
                // executes it.
                Assert.Equal(1, connection.Logouts);
                ui.RunPosted();
                Assert.Equal(2, connection.Logouts);
                // A character-creation prompt becomes a NoCharacter rejection, the third entry in
                // the list checked at the end.
                account.EventBus.Publish(new CharacterCreationRequested());
                account.Dispose();                      // a posted logout is skipped once disposed
                ui.RunPosted();
                Assert.Equal(2, connection.Logouts);
            }
            // Once the attachment is disposed a prompt produces no rejection, so the list holds
            // only the three raised inside the block.
            account.EventBus.Publish(new ServerSelectionRequested());
            Assert.Equal(new[] { LoginFailureKind.CharacterSelectionRequired, LoginFailureKind.ServerSelectionRequired, LoginFailureKind.NoCharacter }, rejected);
        }

        [Fact]
        public void FriendsAreKeptByIdContactsByNameAndAnInviteLivesFifteenSeconds()
        {
            // The clock is injected as a tick count in Stopwatch units, so the test moves time by
            // hand.
            long now = 1000;
            var account = new AccountRuntime();
            var friends = new FriendService(account, () => now);
            int changes = 0;
            friends.Changed += () => changes++;

            // Id 1 appears twice; the later entry replaces the earlier one, name casing included,
            // as the snapshot's "Bob 10 41 True" shows.
            friends.Replace(new[] { new FriendEntry(1, "bob", false, 10, 40), new FriendEntry(2, "Al", true, 11, 20), new FriendEntry(1, "Bob", true, 10, 41) });
            friends.Update(new FriendEntry(2, "Al", false, 0, 0));         // no level: class and level are kept
            friends.ObserveStatus(new FriendEntry(3, "Zed", true, 1, 1));  // not a friend: ignored
            Assert.Equal(new[] { "Bob 10 41 True", "Al 11 20 False" }, friends.Snapshot().Select(f => $"{f.Name} {f.ClassId} {f.Level} {f.IsOnline}"));
            // Lookup by name ignores case: "al" finds the offline friend "Al".
            Assert.True(friends.IsOfflineFriend("al"));
            // Contacts are deduplicated by name ignoring case, keeping the first spelling "zed",
            // and removal also ignores case.
            friends.ReplaceContacts(new[] { "zed", "Zed", "amy" });
            friends.UpdateContact("AMY", remove: true);
            Assert.Equal(new[] { "zed" }, friends.Contacts());

            friends.SetPendingRequest("Zed");
            Assert.False(friends.Answer("Zed", true));                     // not in game
            // Fifteen seconds is 15 * Stopwatch.Frequency ticks; one tick short of that after the
            // invite it is still pending, and at exactly fifteen seconds it has expired.
            now += 15 * Stopwatch.Frequency - 1;
            Assert.Equal("Zed", friends.PendingRequester);
            now++;
            Assert.Null(friends.PendingRequester);
            account.isInGame = true;
            Assert.False(friends.Answer("Zed", true));                     // expired
            friends.Reset();
            Assert.Empty(friends.Snapshot());
            Assert.Equal(6, changes);
        }

        [Fact]
        public void PartyInviteTasksStartWhenAddedAndStopWhenRemovedOrCleared()
        {
            var account = new AccountRuntime();
            var tasks = (TasksSendPartyDictionary)account.TasksSendPartyList;
            // CreateThreadSendParty only builds the task; adding it to the account's
            // TasksSendPartyList is what starts its thread.
            var a = (ThreadSendParty)account.CreateThreadSendParty("a");
            account.TasksSendPartyList.Add("a", a);                        // as Connect queues one
            var b = new ThreadSendParty(account, "b");
            var again = new ThreadSendParty(account, "a");
            tasks.Add("b", b);
            tasks.Add("a", again);                                          // a known name: ignored, not started
            Assert.True(a.IsThreadRunning() && b.IsThreadRunning());
            Assert.False(again.IsThreadRunning());

            // Removing a name stops that task's thread and leaves the others running.
            tasks.Remove("a");
            Assert.False(a.IsThreadRunning());
            Assert.Equal(new[] { "b" }, tasks.Keys);
            // Clear stops every remaining task before emptying the dictionary.
            account.TasksSendPartyList.Clear();
            Assert.False(b.IsThreadRunning());
            Assert.Empty(tasks);
        }

        [Fact]
        public void TheEventBusDeliversByTypeUntilASubscriptionIsDisposed()
        {
            var bus = new EventBus();
            var got = new List<string>();
            Assert.False(bus.HasSubscribers<AccountLoggedOut>());
            var first = bus.Subscribe<AccountLoggedOut>(e => got.Add("first"));
            // A throwing handler sits between two others; "third" still appears, so one failing
            // handler does not stop delivery.
            using (bus.Subscribe<AccountLoggedOut>(e => throw new InvalidOperationException("failing handler")))
            using (bus.Subscribe<AccountLoggedOut>(e => got.Add("third")))
            using (bus.Subscribe<AccountEnteredWorld>(e => got.Add("other type")))
            {
                Assert.True(bus.HasSubscribers<AccountLoggedOut>());
                // The AccountEnteredWorld handler is not called, as the final list has no "other
                // type".
                bus.Publish<IAppEvent>(new AccountLoggedOut());            // goes by the event's own type
                // Disposing a subscription removes only that handler, so the second publish
                // reaches "third" alone.
                first.Dispose();
                bus.Publish(new AccountLoggedOut());
            }
            Assert.False(bus.HasSubscribers<AccountLoggedOut>());
            bus.Publish(new AccountLoggedOut());
            // Nothing is delivered after all subscriptions are disposed, so the last publish adds
            // no entry.
            Assert.Equal(new[] { "first", "third", "third" }, got);
        }
    }
}
