/*
 * The per-account state behind IAccountContext: identity, an event bus of its own, options,
 * connection and sender, the UI thread if the account has one, state flags, timers and the
 * party-invite tasks. Logout is a manual logout: no reconnect follows it, and the connection tears
 * the session down and publishes AccountLoggedOut. The combat members only set the state and the
 * timer that the rest of the program reads; there is no combat engine behind timerCombat.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using VeldaLin.Core.Threads;
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Services;

namespace VeldaLin
{
    public class AccountRuntime : IAccountContext, IDisposable
    {
        public string UniqueId { get; set; } = Guid.NewGuid().ToString("N");
        public string ConfigPath { get; set; }
        public string TenantId { get; set; }
        public string LoginName => options?.LoginName;
        public bool IsDisposed { get; private set; }

        public IEventBus EventBus { get; } = new EventBus();
        public OptionModel options { get; set; }
        public INetworkConnect Connection { get; set; }
        public INetworkSend Send { get; set; }
        /// <summary>Null for an account without a user interface.</summary>
        public IUiThread UiThread { get; set; }

        public bool isInGame { get; set; }
        public bool isGSConnected { get; set; }
        public bool isInCharacterCreation { get; set; }
        public bool isEnabled { get; set; }
        public bool isInCombat { get; set; }
        public bool isLoginManual { get; set; }
        public bool isLogutManual { get; set; }

        /// <summary>The login and reconnect timers fire once each time they are started.</summary>
        public Timer timerLogin { get; } = new Timer { AutoReset = false };
        public Timer timerReconnect { get; } = new Timer { AutoReset = false };
        public Timer timerCombat { get; } = new Timer();
        public Timer timerFollow { get; } = new Timer();

        public ITasksSendPartyDictionary TasksSendPartyList { get; } = new TasksSendPartyDictionary();
        /// <summary>Names of the characters in the account's party (case-insensitive).</summary>
        public HashSet<string> PartyMemberNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool HasLoginCredentials => !string.IsNullOrEmpty(LoginName) && !string.IsNullOrEmpty(DecryptedPassword);
        /// <summary>The password as the options hold it, in plain text.</summary>
        public string DecryptedPassword => options?.Password;

        public object CreateThreadSendParty(string name)
        {
            return new ThreadSendParty(this, name);
        }

        public bool HasPartyMember(string name)
        {
            lock (PartyMemberNames)
                return PartyMemberNames.Contains(name);
        }

        /// <summary>
        /// Runs the action before returning: through the UI thread when there is one, else on the
        /// calling thread.
        /// </summary>
        public void InvokeOnUiThread(Action action)
        {
            if (UiThread == null)
                action();
            else
                UiThread.Invoke(action);
        }

        public void StartCombat()
        {
            isInCombat = true;
            timerCombat.Start();
        }

        public void StopCombat()
        {
            isInCombat = false;
            timerCombat.Stop();
        }

        /// <summary>Enables or disables the bot; disabling also stops combat.</summary>
        public void SwitchBotState(bool enabled)
        {
            isEnabled = enabled;
            if (!enabled)
                StopCombat();
        }

        /// <summary>
        /// Creates the account's connection and sender. Both are the game connection's
        /// (Network/Connect.cs, not in the build yet): until it is in, there is nothing to create.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>Starts the connection's packet sender and reader; see Initialize.</summary>
        public void StartPacketThreads()
        {
        }

        public void Logout()
        {
            isLogutManual = true;
            timerReconnect.Stop();
            Connection?.OnLogout();
        }

        /// <summary>
        /// Runs once: stops the party-invite tasks, disposes the connection and the timers.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            TasksSendPartyList.Clear();
            (Connection as IDisposable)?.Dispose();
            timerLogin.Dispose();
            timerReconnect.Dispose();
            timerCombat.Dispose();
            timerFollow.Dispose();
        }
    }
}
