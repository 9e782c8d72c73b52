/*
 * One account as the rest of the program sees it: identity, the account's own event bus, options
 * and connection, the state flags and timers the connection and services read and write, and the
 * few actions they call. AccountRuntime is the implementation; the WPF program's AccountContext
 * derives from it.
 */
using System;
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Services;

namespace VeldaLin
{
    public interface IAccountContext
    {
        string UniqueId { get; }
        string ConfigPath { get; }
        string LoginName { get; }
        string TenantId { get; }
        bool IsDisposed { get; }

        IEventBus EventBus { get; }
        OptionModel options { get; }
        INetworkConnect Connection { get; }
        INetworkSend Send { get; }

        bool isInGame { get; set; }
        bool isGSConnected { get; set; }
        /// <summary>True while the game server waits for a new character (no character to choose).</summary>
        bool isInCharacterCreation { get; set; }
        bool isEnabled { get; set; }
        bool isInCombat { get; set; }
        bool isLoginManual { get; set; }
        bool isLogutManual { get; set; }

        System.Timers.Timer timerLogin { get; }
        System.Timers.Timer timerReconnect { get; }
        System.Timers.Timer timerCombat { get; }
        System.Timers.Timer timerFollow { get; }

        ITasksSendPartyDictionary TasksSendPartyList { get; }
        object CreateThreadSendParty(string name);
        bool HasPartyMember(string name);

        void InvokeOnUiThread(Action action);
        void StartCombat();
    }
}
