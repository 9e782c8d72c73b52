/*
 * Tracks a state for each account in a registry, mirroring the registry's additions and removals
 * into a private table of entries and publishing an AccountStateChanged event on the shared bus
 * for every transition. Loading reserves the normalized config path so two concurrent loads of one
 * file cannot both proceed, creates the runtime through the host and registers it on the host's
 * dispatch; a failed registration closes or releases it. Start, stop and close run their work
 * through host.InvokeAsync for the account, guarded by the entry's SyncRoot, while state reads and
 * writes use the separate StateLock. Per-account event subscriptions drive later transitions until
 * the entry is closed. A loaded account's password is masked in the log until it closes; starting
 * an account starts its enabled scripts, and stopping or closing it ends them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VeldaLin.Enums;
using VeldaLin.Events;
using VeldaLin.JavaScript;
using VeldaLin.Platform;

namespace VeldaLin
{
	public sealed class AccountService : IAccountService, IDisposable
	{
		private readonly IAccountHost host;

		private readonly IEventBus events;

		/// <summary>
		/// Keyed by account UniqueId with ordinal comparison; the dictionary itself is the lock for
		/// every read and write.
		/// </summary>
		private readonly Dictionary<string, AccountEntry> entries;

		/// <summary>
		/// Normalized config paths whose load is still running, locked on itself; comparison
		/// ignores case only on Windows, so "C:\A.ini" and "c:\a.ini" collide there but not
		/// elsewhere.
		/// </summary>
		private readonly HashSet<string> pendingConfigPaths;

		private readonly IAccountRegistry accounts;

		public IAccountRegistry Accounts => accounts;

		public AccountService(IAccountRegistry accounts, IAccountHost host, IEventBus events)
		{
			if (accounts == null)
			{
				throw new ArgumentNullException(baa.bkn.yj());
			}
			if (host == null)
			{
				throw new ArgumentNullException(baa.bkn.JS());
			}
			if (events == null)
			{
				throw new ArgumentNullException(baa.bkn.abX());
			}
			entries = new Dictionary<string, AccountEntry>(StringComparer.Ordinal);
			pendingConfigPaths = new HashSet<string>(HostPlatform.Current.IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
			this.accounts = accounts;
			this.host = host;
			this.events = events;
			// Handlers are attached before the snapshot is read, so an account added in between
			// reaches OnAccountAdded twice; its ContainsKey check drops the second call.
			Accounts.Added += OnAccountAdded;
			Accounts.Removed += OnAccountRemoved;
			foreach (IAccountContext item in Accounts.Snapshot())
			{
				OnAccountAdded(item);
			}
		}

		/// <summary>
		/// Null or unknown ids report Closed, the same state a removed entry ends in.
		/// </summary>
		public AccountState GetState(string uniqueId)
		{
			AccountEntry entry = FindEntry(uniqueId);
			if (entry == null)
			{
				return AccountState.Closed;
			}
			lock (entry.StateLock)
			{
				return entry.State;
			}
		}

		public async Task<AccountRuntime> LoadAsync(AccountConfigSource source)
		{
			// A null source becomes one with no config path, which skips both duplicate-path
			// checks.
			source = source ?? new AccountConfigSource(null, null);
			string normalizedPath = NormalizePath(source.ConfigPath);
			if (normalizedPath != null)
			{
				lock (pendingConfigPaths)
				{
					// Add returns false while another load of the same path is running, so the
					// second caller fails at once instead of waiting.
					if (!pendingConfigPaths.Add(normalizedPath))
					{
						throw new InvalidOperationException(baa.bkn.avS());
					}
				}
			}
			try
			{
				// Also rejects a path already owned by a registered account; accounts without a
				// path compare as an empty string, which never matches because a non-null
				// normalized path is never empty.
				if (normalizedPath != null && Accounts.Snapshot().Any((IAccountContext account) => pendingConfigPaths.Comparer.Equals(NormalizePath(account.ConfigPath) ?? string.Empty, normalizedPath)))
				{
					throw new InvalidOperationException(baa.bkn.avS());
				}
				AccountRuntime runtime = await host.CreateAsync(source).ConfigureAwait(continueOnCapturedContext: false);
				// The password is masked in the log, under the account's log scope, until the account closes.
				LogRedactor.AddSecret(runtime.UniqueId, runtime.options?.Password);
				try
				{
					await host.InvokeAsync(runtime, delegate
					{
						Accounts.Add(runtime);
						host.Registered(runtime);
					}).ConfigureAwait(continueOnCapturedContext: false);
					return runtime;
				}
				catch (Exception)
				{
					// Registration threw: Close releases the account when an entry exists for it;
					// when none was created Close returns false and ReleaseAccount runs directly,
					// so the runtime is logged out, disposed and released either way before the
					// exception is rethrown.
					await host.InvokeAsync(runtime, delegate
					{
						if (!Close(runtime.UniqueId))
						{
							ReleaseAccount(runtime);
						}
					}).ConfigureAwait(continueOnCapturedContext: false);
					throw;
				}
			}
			finally
			{
				// The reservation is dropped on every outcome, so a failed load can be retried
				// with the same path.
				if (normalizedPath != null)
				{
					lock (pendingConfigPaths)
					{
						pendingConfigPaths.Remove(normalizedPath);
					}
				}
			}
		}

		/// <summary>
		/// Gives the account another config file through the host, which holds the files in use;
		/// false when another account holds it.
		/// </summary>
		public bool TryMoveConfig(AccountRuntime account, string path)
		{
			return host.TryMoveConfig(account, path);
		}

		/// <summary>
		/// Returns Success at once when already in game and a non-retryable MissingCredentials
		/// failure without credentials; otherwise whichever of entered-world, rejection, logout,
		/// cancellation or timeout fires first decides the result, because later TrySetResult calls
		/// are ignored.
		/// </summary>
		public async Task<LoginResult> LoginAsync(string uniqueId, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
		{
			AccountEntry target = GetEntry(uniqueId);
			AccountRuntime account = target.Account;
			if (account.isInGame)
			{
				return LoginResult.Success;
			}
			if (!account.HasLoginCredentials)
			{
				return LoginResult.Failed(LoginFailureKind.MissingCredentials, baa.bkn.avs(), retryable: false);
			}
			// RunContinuationsAsynchronously keeps the awaiting code from running inline inside an
			// event handler or the cancellation callback.
			TaskCompletionSource<LoginResult> completion = new TaskCompletionSource<LoginResult>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Handlers are attached before StartAsync so an outcome raised while the login starts
			// is not missed.
			IDisposable enteredWorld = account.EventBus.Subscribe<AccountEnteredWorld>(delegate
			{
				completion.TrySetResult(LoginResult.Success);
			});
			try
			{
				IDisposable rejected = account.EventBus.Subscribe(delegate(LoginRejected received)
				{
					completion.TrySetResult(LoginResult.Failed(received.Kind, received.Reason, received.Retryable));
				});
				try
				{
					IDisposable loggedOut = account.EventBus.Subscribe<AccountLoggedOut>(delegate
					{
						// A manual logout counts as Cancelled; otherwise ConnectionLost, retryable
						// only when the reconnect timer exists and is enabled.
						completion.TrySetResult(account.isLogutManual ? LoginResult.Failed(LoginFailureKind.Cancelled, baa.bkn.avQ(), retryable: false) : LoginResult.Failed(LoginFailureKind.ConnectionLost, baa.bkn.avp(), account.timerReconnect?.Enabled ?? false));
					});
					try
					{
						using CancellationTokenSource linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
						await StartAsync(uniqueId).ConfigureAwait(continueOnCapturedContext: false);
						// The timeout starts only after StartAsync completes, so waiting on the
						// host dispatch is not counted. The message embeds whole seconds: 45.9 s
						// shows as 45.
						linkedToken.CancelAfter(timeout);
						using (CancellationTokenRegistration registration = linkedToken.Token.Register(delegate
						{
							// The linked token fires for both caller cancellation and timeout;
							// checking the caller's own token tells them apart, and only a timeout
							// is retryable.
							completion.TrySetResult(cancellationToken.IsCancellationRequested ? LoginResult.Failed(LoginFailureKind.Cancelled, baa.bkn.avr(), retryable: false) : LoginResult.Failed(LoginFailureKind.Timeout, baa.bkn.avq() + ((int)timeout.TotalSeconds).ToString() + baa.bkn.avR(), retryable: true));
						}))
						{
							return await completion.Task.ConfigureAwait(continueOnCapturedContext: false);
						}
					}
					finally
					{
						loggedOut.Dispose();
					}
				}
				finally
				{
					rejected.Dispose();
				}
			}
			finally
			{
				enteredWorld.Dispose();
			}
		}

		/// <summary>
		/// Does nothing when the entry is closed, the runtime disposed, already in game or
		/// connected to the game server; manual is stored as isLoginManual.
		/// </summary>
		public Task StartAsync(string uniqueId, bool manual = false)
		{
			AccountEntry entry = GetEntry(uniqueId);
			return host.InvokeAsync(entry.Account, delegate
			{
				lock (entry.SyncRoot)
				{
					AccountRuntime runtime = entry.Account;
					if (!entry.IsClosed && !runtime.IsDisposed && !runtime.isInGame && !runtime.isGSConnected)
					{
						runtime.isLoginManual = manual;
						// State moves to Connecting only when credentials exist; LSLogin is called
						// regardless.
						if (runtime.HasLoginCredentials)
						{
							SetState(entry, AccountState.Connecting);
						}
						runtime.options?.StartEnabledScripts();
						runtime.Connection.LSLogin(runtime.LoginName, runtime.DecryptedPassword);
						return;
					}
				}
			});
		}

		/// <summary>
		/// Stopping is published around the logout and Loaded after it even if Logout throws, in
		/// which case the exception surfaces through the returned task.
		/// </summary>
		public Task StopAsync(string uniqueId)
		{
			AccountEntry entry = GetEntry(uniqueId);
			return host.InvokeAsync(entry.Account, delegate
			{
				lock (entry.SyncRoot)
				{
					if (!entry.IsClosed && !entry.Account.IsDisposed)
					{
						SetState(entry, AccountState.Stopping);
						try
						{
							entry.Account.Logout();
							return;
						}
						finally
						{
							StopScripts(entry.Account);
							SetState(entry, AccountState.Loaded);
						}
					}
				}
			});
		}

		/// <summary>
		/// Runs Close on the host dispatch for the account and passes on its result; false for
		/// unknown ids.
		/// </summary>
		public async Task<bool> CloseAsync(string uniqueId)
		{
			AccountEntry entry = FindEntry(uniqueId);
			if (entry == null)
			{
				return false;
			}
			bool closed = false;
			await host.InvokeAsync(entry.Account, delegate
			{
				closed = Close(uniqueId);
			}).ConfigureAwait(continueOnCapturedContext: false);
			return closed;
		}

		/// <summary>
		/// Repeat calls return false because IsClosed is set under SyncRoot before the release.
		/// State goes to Stopping, and ReleaseAccount removes the account from the registry, whose
		/// Removed handler then sets Closed.
		/// </summary>
		public bool Close(string uniqueId)
		{
			AccountEntry state = FindEntry(uniqueId);
			if (state == null)
			{
				return false;
			}
			lock (state.SyncRoot)
			{
				if (state.IsClosed)
				{
					return false;
				}
				state.IsClosed = true;
				SetState(state, AccountState.Stopping);
				ReleaseAccount(state.Account);
				return true;
			}
		}

		/// <summary>
		/// Unhooks registry events and drops every entry's subscriptions without closing accounts;
		/// afterwards every lookup misses and GetState returns Closed.
		/// </summary>
		public void Dispose()
		{
			Accounts.Added -= OnAccountAdded;
			Accounts.Removed -= OnAccountRemoved;
			lock (entries)
			{
				foreach (AccountEntry value in entries.Values)
				{
					value.DisposeSubscriptions();
				}
				entries.Clear();
			}
		}

		/// <summary>
		/// Logout, dispose and host release each catch and log their own failure, so one failing
		/// step does not skip the later ones.
		/// </summary>
		private void ReleaseAccount(AccountRuntime account)
		{
			try
			{
				if (!account.IsDisposed)
				{
					account.Logout();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(baa.bkn.abx() + ex, baa.bkn.abY(), baa.bkn.aby(), 267);
			}
			StopScripts(account);
			LogRedactor.ReleaseScope(account.UniqueId);
			try
			{
				account.Dispose();
			}
			catch (Exception ex)
			{
				Logger.Error(baa.bkn.abZ() + ex, baa.bkn.abY(), baa.bkn.aby(), 276);
			}
			Accounts.Remove(account.UniqueId);
			try
			{
				host.Release(account);
			}
			catch (Exception ex)
			{
				Logger.Error(baa.bkn.abz() + ex, baa.bkn.abY(), baa.bkn.aby(), 287);
			}
		}

		/// <summary>
		/// The account's scripts run while it is started: StartAsync starts the enabled ones, and
		/// stopping or closing the account ends them all, after the logout has told them.
		/// </summary>
		private static void StopScripts(AccountRuntime account)
		{
			foreach (Script script in account.options?.ScriptsList as IEnumerable<Script> ?? Enumerable.Empty<Script>())
			{
				script.Stop();
			}
		}

		private void OnAccountAdded(IAccountContext context)
		{
			// Only AccountRuntime contexts are tracked; others get no entry and report Closed.
			AccountRuntime account = context as AccountRuntime;
			if (account == null)
			{
				return;
			}
			AccountEntry state = new AccountEntry(account);
			// Initial state is InGame or Loaded; the published change starts from Closed because
			// no entry existed before.
			state.State = (account.isInGame ? AccountState.InGame : AccountState.Loaded);
			lock (entries)
			{
				// A duplicate add returns before subscribing, so each account keeps one set of
				// handlers and publishes one initial change.
				if (entries.ContainsKey(account.UniqueId))
				{
					return;
				}
				entries[account.UniqueId] = state;
				state.Subscriptions.Add(account.EventBus.Subscribe<AccountConnecting>(delegate
				{
					OnAccountConnecting(state);
				}));
				state.Subscriptions.Add(account.EventBus.Subscribe<AccountEnteredWorld>(delegate
				{
					TrySetState(state, AccountState.InGame);
				}));
				state.Subscriptions.Add(account.EventBus.Subscribe<AccountLoggedOut>(delegate
				{
					OnAccountLoggedOut(state);
				}));
			}
			events.Publish(new AccountStateChanged(account.UniqueId, AccountState.Closed, state.State));
		}

		/// <summary>
		/// Subscriptions are disposed under the entries lock, then Closed is published; SetState
		/// ignores every later change because Closed is terminal.
		/// </summary>
		private void OnAccountRemoved(IAccountContext context)
		{
			AccountEntry state;
			lock (entries)
			{
				if (!entries.TryGetValue(context.UniqueId, out state))
				{
					return;
				}
				entries.Remove(context.UniqueId);
				state.DisposeSubscriptions();
			}
			SetState(state, AccountState.Closed);
		}

		/// <summary>
		/// An account already Reconnecting keeps that state when a connecting event arrives.
		/// </summary>
		private void OnAccountConnecting(AccountEntry state)
		{
			lock (state.StateLock)
			{
				if (state.State == AccountState.Reconnecting)
				{
					return;
				}
			}
			TrySetState(state, AccountState.Connecting);
		}

		/// <summary>
		/// Manual logout returns to Loaded; a live game server connection means Connecting;
		/// otherwise Reconnecting when the reconnect timer is enabled, Recoverable when it is off
		/// or absent.
		/// </summary>
		private void OnAccountLoggedOut(AccountEntry state)
		{
			AccountRuntime runtime = state.Account;
			AccountState next;
			if (runtime.isLogutManual)
			{
				next = AccountState.Loaded;
			}
			else if (runtime.isGSConnected)
			{
				next = AccountState.Connecting;
			}
			else
			{
				next = (runtime.timerReconnect?.Enabled ?? false) ? AccountState.Reconnecting : AccountState.Recoverable;
			}
			TrySetState(state, next);
		}

		/// <summary>
		/// Event-driven changes are dropped once the entry is Stopping or Closed, so handlers
		/// cannot revive an account being shut down. The check and the set take the lock
		/// together, and the change is published after it, as in SetState.
		/// </summary>
		private void TrySetState(AccountEntry state, AccountState next)
		{
			AccountState accountState;
			lock (state.StateLock)
			{
				accountState = state.State;
				if (accountState == AccountState.Stopping || accountState == AccountState.Closed || accountState == next)
				{
					return;
				}
				state.State = next;
			}
			events.Publish(new AccountStateChanged(state.Account.UniqueId, accountState, next));
		}

		/// <summary>
		/// No event for an unchanged state or once Closed; publishing happens after the lock is
		/// released, so subscribers do not run under StateLock.
		/// </summary>
		private void SetState(AccountEntry state, AccountState next)
		{
			AccountState accountState;
			lock (state.StateLock)
			{
				accountState = state.State;
				if (accountState == next || accountState == AccountState.Closed)
				{
					return;
				}
				state.State = next;
			}
			events.Publish(new AccountStateChanged(state.Account.UniqueId, accountState, next));
		}

		private AccountEntry FindEntry(string uniqueId)
		{
			if (uniqueId == null)
			{
				return null;
			}
			lock (entries)
			{
				return entries.TryGetValue(uniqueId, out var value) ? value : null;
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException for null or unknown ids, where FindEntry returns null.
		/// </summary>
		private AccountEntry GetEntry(string uniqueId)
		{
			AccountEntry state = FindEntry(uniqueId);
			if (state == null)
			{
				throw new KeyNotFoundException(baa.bkn.aCA() + uniqueId + baa.bkn.ba());
			}
			return state;
		}

		/// <summary>
		/// Blank paths become null, meaning no path. A relative "cfg/a.ini" becomes absolute
		/// against the current directory; paths GetFullPath rejects fall back to the trimmed input
		/// so they still compare.
		/// </summary>
		private static string NormalizePath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}
			try
			{
				return System.IO.Path.GetFullPath(path.Trim());
			}
			catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException)
			{
				return path.Trim();
			}
		}

		/// <summary>
		/// One per tracked account. SyncRoot serialises start, stop and close; StateLock guards
		/// only State, so GetState never waits on a running logout.
		/// </summary>
		private sealed class AccountEntry
		{
			public readonly AccountRuntime Account;

			public AccountState State;

			/// <summary>
			/// Set once by Close and never cleared.
			/// </summary>
			public bool IsClosed;

			public readonly object SyncRoot = new object();

			public readonly object StateLock = new object();

			public readonly List<IDisposable> Subscriptions = new List<IDisposable>();

			public AccountEntry(AccountRuntime account)
			{
				Account = account;
			}

			public void DisposeSubscriptions()
			{
				foreach (IDisposable subscription in Subscriptions)
				{
					subscription.Dispose();
				}
				Subscriptions.Clear();
			}
		}
	}
}
