/*
 * Test doubles for the account layer: TestOptions and TestScripts record script notifications,
 * FakeConnection replaces the network connection, TestHost builds AccountRuntime objects and
 * tracks config paths in memory, and QueuedUiThread holds posted work until the test runs it. A
 * test sets the public fields (Answer, Gate, FailRegistration, Network) before the call they
 * should affect. TestHost gives each new account a FakeConnection unless Network is set, in which
 * case it hands the options to Network and starts the account's own initialization and packet
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VeldaLin.Events;
using VeldaLin.JavaScript;
using VeldaLin.Network;
using VeldaLin.Services;

namespace VeldaLin.Tests.Accounts
{
    // Options with a script list that records what it is told, started as Option starts its enabled scripts.
    public sealed class TestOptions : Options.TestConfig
    {
        public readonly TestScripts Scripts = new TestScripts();
        protected override IScriptsCollection HostScripts => Scripts;
        public override void StartEnabledScripts() { foreach (Script script in Scripts.Where(s => s.IsEnabled)) script.Start(); }
    }

    public sealed class TestScripts : ScriptsCollection<Script>, IScriptsCollection
    {
        public readonly List<string> Notified = new List<string>();
        /// <summary>
        /// Forwards with an empty argument array, so a call through either form is recorded once.
        /// </summary>
        void IScriptsCollection.notify(string name) => ((IScriptsCollection)this).notify(name, Array.Empty<object>());
        /// <summary>
        /// Records the name under a lock, then calls the collection's own notify with the same
        /// arguments.
        /// </summary>
        void IScriptsCollection.notify(string name, object[] args) { lock (Notified) Notified.Add(name); notify(name, args); }
    }

    // In place of Connect: records logins and lets the test answer them;
    // a logout ends the session as Connect does, publishing AccountLoggedOut.
    public sealed class FakeConnection : INetworkConnect
    {
        private readonly AccountRuntime _account;
        public Action<AccountRuntime> Answer;
        public readonly List<string> Logins = new List<string>();
        public int Logouts;

        public FakeConnection(AccountRuntime account) => _account = account;

        /// <summary>
        /// Clears isLogutManual as a new login does, then runs Answer synchronously, so any events
        /// it publishes arrive before LSLogin returns.
        /// </summary>
        public void LSLogin(string username, string password)
        {
            Logins.Add(username + ":" + password);
            _account.isLogutManual = false;
            Answer?.Invoke(_account);
        }

        public void OnLogout()
        {
            // Counts the logout, leaves the game and publishes AccountLoggedOut on the account's
            // bus.
            Logouts++;
            _account.isInGame = false;
            _account.EventBus.Publish(new AccountLoggedOut());
        }

        public void SendBroadcast(Packet packet) { }
    }

    // The program's host is WPF; this one builds plain runtimes with credentials and runs work inline.
    public sealed class TestHost : IAccountHost
    {
        public TaskCompletionSource<bool> Gate;
        public bool FailRegistration;
        public Action<TestOptions> Network;
        public readonly List<string> Log = new List<string>();

        public async Task<AccountRuntime> CreateAsync(AccountConfigSource source)
        {
            // When Gate is set, creation waits until the test completes it, keeping the load
            // pending.
            if (Gate != null)
                await Gate.Task;
            var options = new TestOptions { LoginName = "hero", Password = "pw" };
            var account = new AccountRuntime { options = options };
            // The path is made absolute before it is claimed, so relative and absolute names of
            // one file collide; a path already in Configs makes creation throw.
            account.ConfigPath = source.ConfigPath == null ? null : Path.GetFullPath(source.ConfigPath);
            if (account.ConfigPath != null && !Configs.Add(account.ConfigPath))
                throw new InvalidOperationException("Account configuration is already loaded.");
            if (Network == null)
            {
                account.Connection = new FakeConnection(account);
                return account;
            }
            Network(options);                           // the real connection, started as WpfAccountHost does
            account.Initialize();
            account.StartPacketThreads();
            return account;
        }

        // The config files in use, held as the program's host holds them.
        public readonly HashSet<string> Configs = new HashSet<string>();

        /// <summary>
        /// Moving to the current path succeeds at once; otherwise the new path must be free, and
        /// the old one is released only after the new one is claimed, so a failed move leaves the
        /// account where it was.
        /// </summary>
        public bool TryMoveConfig(AccountRuntime account, string path)
        {
            if (path == account.ConfigPath)
                return true;
            if (path != null && !Configs.Add(path))
                return false;
            Configs.Remove(account.ConfigPath ?? "");
            account.ConfigPath = path;
            return true;
        }

        /// <summary>
        /// Runs the action inline and turns any exception into a faulted task, so the caller sees
        /// the failure when it awaits.
        /// </summary>
        public Task InvokeAsync(AccountRuntime account, Action action)
        {
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        /// <summary>
        /// Logs before throwing, so a failed registration still shows in Log.
        /// </summary>
        public void Registered(AccountRuntime account)
        {
            Log.Add("registered");
            if (FailRegistration)
                throw new InvalidOperationException("registration failed");
        }

        /// <summary>
        /// Frees the account's path so the same config file can be loaded again.
        /// </summary>
        public void Release(AccountRuntime account)
        {
            Log.Add("released");
            Configs.Remove(account.ConfigPath ?? "");
        }
    }

    // A UI thread whose posted work runs when the test says so.
    public sealed class QueuedUiThread : IUiThread
    {
        public readonly Queue<Action> Posted = new Queue<Action>();
        /// <summary>
        /// Always reports access, so Invoke and Send run inline; only Post defers its work.
        /// </summary>
        public bool CheckAccess() => true;
        public void Invoke(Action action) => action();
        public void Post(Action action) => Posted.Enqueue(action);
        public void Send(Action action) => action();
        /// <summary>
        /// Runs queued work in order, including anything that work posts while running.
        /// </summary>
        public void RunPosted() { while (Posted.Count > 0) Posted.Dequeue()(); }
    }
}
