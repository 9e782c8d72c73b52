/*
 * What the account service needs from the program that hosts the accounts: build a runtime for a
 * config, run work on the account's thread, and hear when an account is registered or released.
 * The WPF program's host is WpfAccountHost.
 */
using System;
using System.Threading.Tasks;

namespace VeldaLin
{
    public interface IAccountHost
    {
        Task<AccountRuntime> CreateAsync(AccountConfigSource source);
        Task InvokeAsync(AccountRuntime account, Action action);
        void Registered(AccountRuntime account);
        void Release(AccountRuntime account);
    }
}
