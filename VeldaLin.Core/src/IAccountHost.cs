/*
 * What the account service needs from the program that hosts the accounts: build a runtime for a
 * config, move an account to another config file, run work on the account's thread, and hear when
 * an account is registered or released.
 * The WPF program's host is WpfAccountHost.
 */
using System;
using System.Threading.Tasks;

namespace VeldaLin
{
    public interface IAccountHost
    {
        Task<AccountRuntime> CreateAsync(AccountConfigSource source);
        /// <summary>Moves the account's hold on its config file to path and sets its ConfigPath; false, changing nothing, when another account holds path.</summary>
        bool TryMoveConfig(AccountRuntime account, string path);
        Task InvokeAsync(AccountRuntime account, Action action);
        void Registered(AccountRuntime account);
        void Release(AccountRuntime account);
    }
}
