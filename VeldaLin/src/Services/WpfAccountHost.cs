/*
 * Creates, runs work for and releases headless accounts for the account host contract. CreateAsync
 * resolves the configuration path, then on the WPF dispatcher checks that the file exists and is
 * not already loaded and reserves it with AccountManager. It then builds and starts an
 * AccountContext and loads the configuration into it. Any failure after the reservation disposes
 * the partly built account and releases the path before rethrowing. TryMoveConfig moves the
 * reservation when an account is given another config file. InvokeAsync runs an action on
 * the dispatcher, and Registered and Release announce lifetime changes on the application event
 * bus, with Release also dropping the reservation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VeldaLin;
using VeldaLin.Events;
using VeldaLin.Platform;
using VeldaLin.Views.Main;

namespace VeldaLin.Services
{
    /// <summary>
    /// WPF implementation of the headless account host contract. UI construction and UI-thread work
    /// are marshalled to the application dispatcher, while runtime lifecycle events remain central.
    /// </summary>
    internal sealed class WpfAccountHost : IAccountHost
    {
        public async Task<AccountRuntime> CreateAsync(AccountConfigSource source)
        {
            Dispatcher dispatcher = Application.Current.Dispatcher;
            string path = source.ConfigPath;
            // The path is made absolute before the checks, so the reservation, the events and the
            // stored ConfigPath all use one full form. A null, empty or blank path creates an
            // account that loads no configuration.
            path = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());

            AccountContext account = null;
            // All construction runs on the dispatcher thread, and an exception thrown inside comes
            // back to the caller through the awaited operation.
            await dispatcher.InvokeAsync(() =>
            {
                AccountManager manager = AccountManager.Instance;
                if (!string.IsNullOrEmpty(path))
                {
                    if (!File.Exists(path))
                        throw new FileNotFoundException("Account configuration not found.", path);
                    string name = MainWindow.GetAccountNameFromConfig(path);
                    // Both checks must pass: no loaded account may already use the login name read
                    // from the file, and the manager must accept the path. TryRegisterConfig runs
                    // only when the name check passes, so a name clash takes no reservation.
                    if ((!string.IsNullOrEmpty(name) && MainWindow.IsAccountAlreadyLoaded(name, null))
                        || !manager.TryRegisterConfig(path))
                        throw new InvalidOperationException("Account configuration is already loaded.");
                }

                try
                {
                    account = new AccountContext();
                    // SynchronizationContext.Current is read here, inside the dispatcher callback,
                    // so the wrapper gets the context of the dispatcher thread.
                    account.UiThread = new WpfUiThread(dispatcher, SynchronizationContext.Current);
                    account.Initialize();
                    account.StartPacketThreads();
                    // Numbers the account one past the manager's current Contexts count; for
                    // example, 3 contexts give "Headless #4".
                    account.SetAccountTitle("Headless #" + (manager.Contexts.Count + 1));
                    if (!string.IsNullOrEmpty(path))
                    {
                        // The loading and loaded events bracket options.Load, so listeners see the
                        // attempt and its result even when the load fails.
                        account.EventBus.Publish(new AccountConfigLoading(path));
                        bool loaded = account.options.Load(path);
                        // GroupName is applied only after a successful load, so its trimmed value
                        // overrides whatever the file set.
                        if (loaded && !string.IsNullOrWhiteSpace(source.GroupName))
                            account.options.Group = source.GroupName.Trim();
                        account.EventBus.Publish(new AccountConfigLoaded(path, account.LoginName, loaded));
                        if (!loaded)
                            throw new InvalidOperationException(account.options.LastLoadError ?? "Could not load account configuration.");
                        // ConfigPath is set only once loading has succeeded; Release later uses it
                        // to drop the reservation.
                        account.ConfigPath = path;
                    }
                }
                catch
                {
                    // account is still null if the constructor itself threw. The path is released
                    // only when one was given, matching the condition under which it was reserved.
                    account?.Dispose();
                    if (!string.IsNullOrEmpty(path)) manager.UnregisterConfig(path);
                    throw;
                }
            });
            // account is assigned inside the dispatcher callback and read only after the await
            // completes.
            return account;
        }

        public bool TryMoveConfig(AccountRuntime account, string path)
        {
            // The new file is reserved before the old one is released; the account's own file
            // stays reserved.
            AccountManager manager = AccountManager.Instance;
            if (path == account.ConfigPath) return true;
            if (!string.IsNullOrEmpty(path) && !manager.TryRegisterConfig(path)) return false;
            if (!string.IsNullOrEmpty(account.ConfigPath)) manager.UnregisterConfig(account.ConfigPath);
            account.ConfigPath = path;
            return true;
        }

        public Task InvokeAsync(AccountRuntime account, Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // From another thread the action is queued to the dispatcher and its task returned. On
            // the dispatcher thread, or when there is no application, it runs inline and any
            // exception comes back as a faulted task instead of being thrown.
            if (dispatcher != null && !dispatcher.CheckAccess()) return dispatcher.InvokeAsync(action).Task;
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        public void Registered(AccountRuntime account)
        {
            App.EventBus.Publish(new AccountContextAdded(account.UniqueId, account.ConfigPath));
        }

        public void Release(AccountRuntime account)
        {
            // Reverses the reservation taken in CreateAsync when the account has a path. The
            // router is asked to drop the account only in headless mode, and Router may be null.
            // Removal is published last.
            if (!string.IsNullOrEmpty(account.ConfigPath)) AccountManager.Instance.UnregisterConfig(account.ConfigPath);
            if (App.IsHeadless) App.Router?.RemoveAccount(account.UniqueId);
            App.EventBus.Publish(new AccountContextRemoved(account.UniqueId, account.ConfigPath));
        }
    }
}
