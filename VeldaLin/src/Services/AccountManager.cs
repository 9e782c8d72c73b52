/*
 * Holds the program's loaded accounts: Contexts, the list the windows show, which follows the
 * account registry, and the account config files in use, so that one file is loaded by one account
 * at a time. Paths are compared as the file system does (ignoring case on Windows).
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using VeldaLin.Platform;

namespace VeldaLin.Services
{
    internal sealed class AccountManager
    {
        private readonly HashSet<string> _configPaths =
            new HashSet<string>(HostPlatform.Current.IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        public AccountManager(IAccountRegistry registry, Dispatcher dispatcher)
        {
            Contexts = new AccountViewCollection(registry, dispatcher);
        }

        /// <summary>Set once by App at start.</summary>
        public static AccountManager Instance { get; set; }

        public AccountViewCollection Contexts { get; }

        /// <summary>False when an account already holds this config file.</summary>
        public bool TryRegisterConfig(string path)
        {
            lock (_configPaths)
                return _configPaths.Add(path);
        }

        public void UnregisterConfig(string path)
        {
            lock (_configPaths)
                _configPaths.Remove(path);
        }
    }
}
