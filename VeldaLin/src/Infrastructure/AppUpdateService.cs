/*
 * Keeps the desktop client's own executable and its downloaded content current. AppUpdateService
 * uses a dispatcher timer to check for a newer build, can download it automatically with pause and
 * resume, and tracks pending installs, rollbacks and apply failures. After each change, Publish
 * rebuilds a whole AppUpdateStatus snapshot so the UI always reads one consistent value.
 * ContentUpdateService runs a similar timer for game data packages and the 3D renderer, and skips
 * checks while its download counter is above zero. UpdateArguments parses and rebuilds the
 * command-line switches that the update restart chain passes between processes. Both services
 * start checking only after Start, and Dispose stops them by cancelling their lifetime token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VeldaLin.Packages;
using VeldaLin.Services;

namespace VeldaLin.Infrastructure {
	/// <summary>Keeps the application current: checks in the background, waits for a download, and signs the update in once the main window closes.</summary>
	internal sealed class AppUpdateService : IDisposable {
		/// <summary>The renderer moved from the bare content channel into packages. <i>The update adopts it through <see cref="AdoptRenderer"/>.</i></summary>
		private const string RendererId = "renderer-godot";

		/// <summary>
		/// Delay from Start to the first check. The first tick switches the timer to CheckInterval,
		/// so later checks come every six hours.
		/// </summary>
		private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(15);

		private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

		/// <summary>
		/// The UI thread's dispatcher. The timer ticks on it, and Changed is raised through it.
		/// </summary>
		private readonly Dispatcher _dispatcher;

		private readonly string _folder = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// Cancelled only by Dispose. Its token ends checks, downloads and renderer adoption, and
		/// each pause source is linked to it.
		/// </summary>
		private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();

		/// <summary>The client's HTTP connection. Held across checks and cancelled with the application.</summary>
		private PackageDownloader _downloader;

		/// <summary>Null when this build can't update — see <see cref="_disabledReason"/>.</summary>
		private AppUpdate _update;

		/// <summary>
		/// Created in Start only when updates are enabled, so Dispose has to allow null.
		/// </summary>
		private DispatcherTimer _timer;

		/// <summary>
		/// Replaced by every successful check, with null when up to date. A failed check leaves it
		/// as it was.
		/// </summary>
		private AppUpdateOffer _offer;

		/// <summary>
		/// Cached from ReadPending by Reload. It holds what is downloaded and waiting to be
		/// installed, either an update or a rollback.
		/// </summary>
		private PendingUpdate _pending;

		private string _previousVersion;

		/// <summary>
		/// Non-null only while a check is in flight. CheckAsync returns it, so overlapping callers
		/// share one check.
		/// </summary>
		private Task _check;

		/// <summary>
		/// Non-null only while a download is in flight. StartDownload returns it to repeat callers,
		/// and CheckAsync stays idle while it is set.
		/// </summary>
		private Task _download;

		/// <summary>
		/// Linked to _lifetime, so both Pause and Dispose cancel a running download. It exists only
		/// during DownloadCoreAsync.
		/// </summary>
		private CancellationTokenSource _pause;

		/// <summary>
		/// Bytes received so far, fed by ThrottledProgress through ReportProgress. It is reset to
		/// zero when a download starts.
		/// </summary>
		private long _received;

		/// <summary>
		/// Version whose download was paused. ShouldDownloadAutomatically won't restart it, and
		/// Publish marks it as Paused.
		/// </summary>
		private string _pausedVersion;

		private string _error;

		/// <summary>
		/// True when the last restart could not install the update. It blocks automatic downloads
		/// until a newer offer or a retry clears it.
		/// </summary>
		private bool _applyFailed;

		private DateTime? _lastCheckUtc;

		private string _lastCheckResult;

		/// <summary>
		/// Set only in Start. When it is non-null, _update is null and the public operations do
		/// nothing or throw.
		/// </summary>
		private string _disabledReason;

		private bool _rendererAdopted;

		/// <summary>
		/// Replaced whole by Publish, never changed in place. Because it is volatile, a reader on
		/// another thread always sees a complete snapshot.
		/// </summary>
		private volatile AppUpdateStatus _status = new AppUpdateStatus();

		public AppUpdateService(Dispatcher dispatcher) {
			_dispatcher = dispatcher;
		}

		public AppUpdateStatus Status {
			get { return _status; }
		}

		public Dispatcher Dispatcher {
			get { return _dispatcher; }
		}

		/// <summary>Raised on the UI thread when the status changes.</summary>
		public event Action Changed;

		/// <summary>The version this process was relaunched from, only after an update restart (null otherwise).</summary>
		public string UpdatedFrom { get; private set; }

		/// <summary>Window banner after an update restart.</summary>
		public string UpdatedNotice {
			get {
				var current = UpdateManager.GetLocalVersion();
				// Example: UpdatedFrom "2.1.0" with current 2.0.0 gives "Went back to 2.0.0 (from
				// 2.1.0)." An unparseable UpdatedFrom reads as an update.
				var rollback = Version.TryParse(UpdatedFrom, out var from) && from > current;
				return (rollback ? "Went back to " : "Updated to ") + current + " (from " + UpdatedFrom + ").";
			}
		}

		/// <summary>Call once at startup. <paramref name="arguments"/> is the command line the process was given.</summary>
		public void Start(UpdateArguments arguments) {
			UpdatedFrom = arguments.UpdatedFrom;
			if (UpdatedFrom != null) {
				// This process was relaunched after an update, so an error stored by an earlier
				// attempt is cleared.
				AppUpdateStartup.ClearError();

				Logger.Info("VeldaLin: " + UpdatedNotice);
			}

			try {
				// The checks run in order: development folder, then write access, then creating
				// the downloader. An exception from any of them disables updates instead of
				// failing startup.
				if (AppUpdate.IsDevelopmentFolder(_folder)) {
					// A build's own output folder is not a deployed install — see AppUpdate.IsDevelopmentFolder.
					_disabledReason = "Updates are off: this is a development build folder.";
				} else if (!IsWritable()) {
					_disabledReason = "Move VeldaLin to a folder you can write to.";	// typically Program Files
				} else {
					_downloader = PackageSource.CreateDownloader();
					_update = PackageSource.CreateAppUpdate(_downloader);
				}
			} catch (Exception ex) {
				_disabledReason = "Updates are not available: " + ex.Message;
			}

			if (_disabledReason != null) {
				// This build can't move files of its own. Say so — a silent disable reads as "updates are turned off", which the user didn't do.
				Logger.Info("Update check skipped. " + _disabledReason);
				Publish();
				return;
			}

			// The first thing the client does: files a past update could not remove.
			_update.CleanUpLegacyFiles();

			// Set by a relaunch through UpdateArguments.ForFailed.
			if (arguments.Failed) {
				// A crashed child reports its own reason; a cancelled or killed and a child that timed out doesn't — hence the fallback.
				_applyFailed = true;
				_error = AppUpdateStartup.ReadError() ?? "The update could not be applied.";

				Logger.Error("The update was not applied: " + _error);
			}

			// Reads the pending state and the previous version, so the first Publish can already
			// show Ready or Failed before any check.
			Reload();
			Publish();
			_timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = FirstCheck };
			// The interval changes before the await, so only the first tick uses FirstCheck. An
			// overlapping tick gets the in-flight task back from CheckAsync.
			_timer.Tick += async delegate {
				_timer.Interval = CheckInterval;
				await CheckAsync();
			};
			_timer.Start();
		}

		/// <summary>Asks the server for a newer version. Cheap; safe to call often.</summary>
		public Task CheckAsync() {
			// Skipped while disabled or downloading. The caller then gets an already completed
			// task.
			if (_update == null || _download != null)
				return Task.CompletedTask;

			if (_check != null)
				return _check;

			var task = CheckCoreAsync();
			// A check that finished synchronously has already run its finally, so storing it would
			// leave a stale _check that blocks every later check.
			if (!task.IsCompleted)
				_check = task;

			Publish();	// while a check is in flight
			return task;
		}

		private async Task CheckCoreAsync() {
			try {
				var offer = await _update.CheckAsync(UpdateManager.GetLocalVersion().ToString(), PackageSource.Environment, _lifetime.Token);
				_offer = offer;
				_lastCheckResult = offer == null ? "VeldaLin is up to date." : "Version " + offer.Version + " is available.";

				Logger.Info("Update check: " + _lastCheckResult);
				Reload();

				// Any successful check clears an ordinary error. An apply failure stays unless the
				// offer is newer than the pending version that failed.
				if (!_applyFailed) {
					_error = null;
				} else if (offer != null && _pending != null && IsNewer(offer.Version, _pending.Version)) {
					// A newer version supersedes the one that failed — give it the benefit of the doubt.
					_applyFailed = false;
					_error = null;
				}

				// Runs only after a successful check, so adopting the renderer waits until the
				// server has answered once.
				AdoptRenderer();
			}
			catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
				return;
			} catch (Exception ex) {
				// The next periodic check retries. Saying nothing would read as "up to date".
				_lastCheckResult = "Check failed: " + ex.Message;

				Logger.Warning("Update check failed: " + ex.Message);
				Reload();
			} finally {
				_lastCheckUtc = DateTime.UtcNow;
				_check = null;
				Publish();
			}

			// Runs after the finally block, when _check is already null. Otherwise
			// DownloadCoreAsync would await this same check and never finish.
			if (ShouldDownloadAutomatically())
				Observe(DownloadAsync());
		}

		/// <summary>
		/// Downloads automatically only if the setting is on and there is no open apply failure.
		/// The offer must also be newer than any pending update, with no rollback pending, and be
		/// neither skipped nor paused.
		/// </summary>
		private bool ShouldDownloadAutomatically() {
			var updates = GlobalConfig.Instance.Updates;
			return updates.AutoDownload
				&& !_applyFailed
				&& _offer != null
				&& IsNewerThanPending(_offer.Version)
				&& _offer.Version != updates.SkippedVersion
				&& _offer.Version != _pausedVersion;
		}

		/// <summary>Fetches the version a check found available.</summary>
		public Task DownloadAsync() {
			return StartDownload(false);
		}

		/// <summary>
		/// again is true only from RetryAsync. It allows fetching again the very version that is
		/// already pending.
		/// </summary>
		private Task StartDownload(bool again) {
			if (_update == null)
				return Task.CompletedTask;

			if (_download != null)
				return _download;

			var task = DownloadCoreAsync(again);
			if (!task.IsCompleted)
				_download = task;

			Publish();
			return task;
		}

		private async Task DownloadCoreAsync(bool again) {
			// The yield makes the method return an incomplete task, so StartDownload always stores
			// it in _download and Publish shows Downloading at once.
			await Task.Yield();
			if (_check != null)
				await _check;   // the periodic first check may be running underneath; let it settle, then decide on fresher facts
			var offer = _offer;
			// Example: pending update 2.1.0 and offer 2.1.0. With again false it stops; with again
			// true it downloads 2.1.0 again. A pending rollback passes only with again set and a
			// matching version.
			if (offer == null || !IsNewerThanPending(offer.Version) && (!again || offer.Version != _pending?.Version)) {
				_download = null;   // nothing left to fetch — don't leave Downloading behind
				Publish();
				return;
			}

			// A new pause source for each download, linked so that shutdown cancels it too.
			_pause = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
			_pausedVersion = null;
			_error = null;
			_applyFailed = false;
			_received = 0;
			AppUpdateStartup.ClearError();
			// Downloading a skipped version clears the skip, so periodic checks treat it normally
			// again.
			if (GlobalConfig.Instance.Updates.SkippedVersion == offer.Version)
				Skip("");   // abandoned before, downloading is installing again
			Publish();
			try {
				Logger.Info("Downloading VeldaLin " + offer.Version + "…");
				await _update.DownloadAsync(offer, new ThrottledProgress(this), _pause.Token);
				Logger.Info("VeldaLin " + offer.Version + " is downloaded. Restart to update.");
			} catch (OperationCanceledException) when (_pause.IsCancellationRequested) {
				_pausedVersion = offer.Version;
				Logger.Info("The update download is paused.");
			} catch (Exception ex) {
				_error = ex.Message;
				Logger.Warning("The update download failed: " + ex.Message);
			} finally {
				_pause.Dispose();
				_pause = null;
				_download = null;
				Reload();
				Publish();
			}
		}

		/// <summary>Stops the download that is running; the partial file stays and a later attempt resumes it.</summary>
		public void Pause() {
			// Does nothing when no download is running, because _pause exists only during one.
			_pause?.Cancel();
		}

		/// <summary>Downloads an update that failed to install by itself once more — it almost always means the application was open.</summary>
		public async Task<bool> RetryAsync() {
			if (_update == null)
				return false;

			// Without an apply failure this is just a check and a download, and it always returns
			// false.
			if (!_applyFailed) {
				await CheckAsync();
				await DownloadAsync();
				return false;
			}

			// An update or nothing is pending. It fetches again with again set, then returns true
			// only if something is pending and no error occurred.
			if (_pending == null || _pending.Kind == PendingKind.Update) {
				// Re-check and fetch that version, and mark the attempt afresh if it comes down.
				_applyFailed = false;
				_error = null;
				var failed = _pending;
				await CheckAsync();
				if (_offer != null)
					await StartDownload(true);

				Reload();
				if (_error != null)
					return false;

				if (_pending != null)
					return true;

				// Nothing was pending before the retry, so a missing pending update is not
				// reported as lost.
				if (failed == null)
					return false;

				_error = "The update is no longer pending.";
				Publish();
				return false;
			}

			// Retried once, and out of process, so the very install that failed can't loop on it.
			_applyFailed = false;
			_error = null;
			AppUpdateStartup.ClearError();
			Publish();
			return true;
		}

		/// <summary>Drops what was downloaded without installing.</summary>
		public void Discard() {
			if (_update == null || _download != null)
				return;

			// The version to skip is the rollback target if a rollback is pending, otherwise the
			// offered version. Periodic checks then won't download it again by themselves.
			var cancelledFor = _pending?.Kind == PendingKind.Rollback ? _pending.Version : _offer?.Version;
			_update.DiscardPending();
			AppUpdateStartup.ClearError();

			if (cancelledFor != null)
				Skip(cancelledFor);

			_applyFailed = false;
			_error = null;
			Reload();
			Publish();
		}

		public async Task RequestRollbackAsync() {
			if (_update == null)
				throw new InvalidOperationException(_disabledReason ?? "Updates are not available.");

			// Stops any running download and waits for it to end before the rollback is requested.
			Pause();
			if (_download != null)
				await _download;

			_update.RequestRollback();
			// After going back, the next check would offer the current version again. Skipping it
			// keeps that version from downloading automatically.
			Skip(UpdateManager.GetLocalVersion().ToString());
			_applyFailed = false;
			_error = null;
			AppUpdateStartup.ClearError();
			Reload();
			Publish();
		}

		public void CancelRollback() {
			// Only a pending rollback is discarded. A pending update is left in place.
			if (_update?.ReadPending()?.Kind != PendingKind.Rollback)
				return;

			_update.DiscardPending();
			Skip("");   // not a rollback anymore — check again
			Reload();
			Publish();
		}

		/// <summary>Whether the pending update carries a hook DLL that differs from the one on disk.</summary>
		public bool PendingChangesHook() {
			try {
				if (_pending?.Manifest == null)
					return false;

				// Only files named VeldaLin.Hook-*.dll are compared with their manifest SHA-256. A
				// file missing on disk counts as unchanged.
				var manifest = PackageJson.Read<PackageManifest>(_pending.Manifest);
				foreach (var file in manifest.Files.Where(f => f.Path.StartsWith("VeldaLin.Hook-", StringComparison.OrdinalIgnoreCase) && f.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) {
					var full = PackagePaths.Resolve(_folder, file.Path);
					if (!File.Exists(full))
						continue;

					using (var sha = System.Security.Cryptography.SHA256.Create())
					using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
						// BitConverter gives upper-case hex joined by dashes. Removing the dashes
						// and comparing without case matches a plain hex digest.
						var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
						if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
							return true;
					}
				}
			} catch (Exception ex) {
				// Unknown means false here.
				Logger.Warning("Could not compare the hook DLLs: " + ex.Message);
			}

			return false;
		}

		private bool IsNewerThanPending(string version) {
			// A pending rollback makes every offer count as not newer, so nothing gets downloaded
			// over it.
			return _pending == null || (_pending.Kind == PendingKind.Update && IsNewer(version, _pending.Version));
		}

		private static bool IsNewer(string version, string than) {
			// A semantic comparison, so "1.10.0" counts as newer than "1.9.0", which a plain
			// string comparison would reverse.
			return SemanticVersion.Parse(version).CompareTo(SemanticVersion.Parse(than)) > 0;
		}

		/// <summary>
		/// Re-reads the pending state from disk. It is called after every operation that can change
		/// that state.
		/// </summary>
		private void Reload() {
			try {
				_pending = _update.ReadPending();
				_previousVersion = _update.PreviousVersion();
			} catch (Exception ex) {
				Logger.Warning("Could not read the update state: " + ex.Message);
				// Keep last known values.
			}
		}

		/// <summary>
		/// Writing the same value returns early and skips saving the config.
		/// </summary>
		private static void Skip(string version) {
			// Best-effort: a failure to save is only logged.
			try {
				var updates = GlobalConfig.Instance.Updates;
				if (updates.SkippedVersion == version)
					return;

				updates.SkippedVersion = version;
				GlobalConfig.Instance.Save();
			} catch (Exception ex) {
				Logger.Warning("Could not save the update settings: " + ex.Message);
			}
		}

		private bool IsWritable() {
			try {
				// Probe the Packages folder with a temporary file.
				var packages = Path.Combine(_folder, "Packages");
				Directory.CreateDirectory(packages);
				var probe = Path.Combine(packages, ".write-" + Guid.NewGuid().ToString("N"));
				// CreateNew with a random name never overwrites a file, and DeleteOnClose removes
				// the probe when the stream closes.
				using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
				return true;
			}
			catch (IOException) {
				return false;
			}
			catch (UnauthorizedAccessException) {
				return false;
			}
		}

		/// <summary>Records an already present 3D renderer as the package <see cref="RendererId"/>, so a later update moves it like any other
		/// package. <i>Nothing is downloaded but the catalog and the manifests, and nothing changes on disk</i> — and it happens once per run.</summary>
		private void AdoptRenderer() {
			// The flag is set before the work starts, so a skipped or failed adoption is not tried
			// again in this run.
			if (_rendererAdopted)
				return;

			_rendererAdopted = true;
			var cancel = _lifetime.Token;
			// Runs on the thread pool with ConfigureAwait(false), touching no UI state. Observe
			// logs any failure.
			Observe(Task.Run(async () => {
				if (!Directory.Exists(Path.Combine(_folder, "Packages", RendererId)))
					return;

				var installer = new PackageInstaller(_folder);
				// Already registered as a package, so there is nothing to record.
				if (installer.LoadState().Find(RendererId) != null)
					return;

				using (var downloader = PackageSource.CreateDownloader()) {
					var catalog = await downloader.FetchCatalogAsync(PackageSource.TrustedKeys, 0, cancel).ConfigureAwait(false);
					var published = new List<PackageManifest>();
					foreach (var entry in catalog.Packages.Where(p => p.Id == RendererId))
						published.Add(await downloader.FetchManifestAsync(entry, cancel).ConfigureAwait(false));

					if (published.Count == 0)
						return;     // not published yet — the next check's catalog may already carry it

					installer.Recover();
					// Examine compares the published manifests with the files on disk. Only a
					// matching package is registered.
					var matches = installer.Examine(published);
					if (matches.Package == null)
						return;     // no published renderer matches the files on disk

					installer.Register(matches.Package);
					Logger.Info("Recorded the installed 3D renderer " + matches.Package.Version + " as a package.");
				}
			}));
		}

		/// <summary>Runs a fire-and-forget task and reports a failure instead of letting it float away.</summary>
		private static async void Observe(Task task) {
			try {
				await task;
			}
			catch (OperationCanceledException) {
				// on shutdown
			} catch (Exception ex) {
				Logger.Warning("Update work failed: " + ex.Message);
			}
		}

		private void ReportProgress(long received) {
			// A progress post can arrive after the download has finished. It is dropped so that
			// _received doesn't change.
			if (_download == null)
				return;

			_received = received;
			Publish();
		}

		/// <summary>
		/// States are tried in this order: disabled, downloading, error, newer offer, pending
		/// install. If none applies, State keeps its default. Example: an error together with a
		/// newer offer shows Failed, not Available.
		/// </summary>
		private void Publish() {
			var status = new AppUpdateStatus {
				Checking = _check != null,
				LastCheckUtc = _lastCheckUtc,
				LastCheckResult = _lastCheckResult,
				DisabledReason = _disabledReason,
				PreviousVersion = _previousVersion
			};

			var newer = _offer != null && IsNewerThanPending(_offer.Version);
			if (_disabledReason != null) {
				status.State = AppUpdateState.None;
			} else if (_download != null && _offer != null) {
				status.State = AppUpdateState.Downloading;
				status.Version = _offer.Version;
				status.DownloadSize = _offer.DownloadSize;
				status.Received = _received;
			} else if (_error != null) {
				status.State = AppUpdateState.Failed;
				status.Version = _pending?.Version ?? _offer?.Version;
				status.IsRollback = _pending?.Kind == PendingKind.Rollback;
				status.Error = _error;
				status.ApplyFailed = _applyFailed;
			} else if (newer) {
				status.State = AppUpdateState.Available;
				status.Version = _offer.Version;
				status.DownloadSize = _offer.DownloadSize;
				status.Paused = _offer.Version == _pausedVersion;
			} else if (_pending != null) {
				status.State = AppUpdateState.Ready;
				status.Version = _pending.Version;
				status.IsRollback = _pending.Kind == PendingKind.Rollback;
			}

			_status = status;
			// The snapshot is stored first, then Changed is posted, so handlers on the UI thread
			// read the new status.
			_dispatcher.BeginInvoke((Action)(() => Changed?.Invoke()));
		}

		public void Dispose() {
			_timer?.Stop();
			_lifetime.Cancel();
		}

		/// <summary>Batches progress reports — the downloader reports per stream read, which is far more often than the UI needs.</summary>
		private sealed class ThrottledProgress : IProgress<DownloadProgress> {
			private readonly AppUpdateService _service;

			private long _next;

			private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

			internal ThrottledProgress(AppUpdateService service) {
				_service = service;
			}

			/// <summary>
			/// Forwards at most one report every 250 ms, but the final report, where Received
			/// reaches Total, always passes. Example: reads at 0, 100 and 300 ms are forwarded at 0
			/// and 300.
			/// </summary>
			public void Report(DownloadProgress value) {
				var now = _watch.ElapsedMilliseconds;
				if (now < Interlocked.Read(ref _next) && value.Received < value.Total)
					return;

				Interlocked.Exchange(ref _next, now + 250);

				var received = value.Received;
				// Posted to the dispatcher because ReportProgress updates service fields that the
				// UI thread owns.
				_service._dispatcher.BeginInvoke((Action)(() => _service.ReportProgress(received)));
			}
		}
	}

	/// <summary>Checks the game data packages and the 3D renderer for updates, and serves the settings Data page from the result.</summary>
	internal sealed class ContentUpdateService : IDisposable {
		/// <summary>
		/// Ten seconds later than AppUpdateService's FirstCheck.
		/// </summary>
		private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(25);

		private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

		private readonly Dispatcher _dispatcher;

		private DispatcherTimer _timer;

		private Task _check;

		private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();

		/// <summary>
		/// Counts the content downloads that are running, through BeginDownload and EndDownload.
		/// Checks are skipped while it is above zero, so the calls must come in pairs.
		/// </summary>
		private int _downloads;

		/// <summary>Current at <see cref="Checked"/>.</summary>
		public IReadOnlyList<ContentState> States { get; private set; } = new ContentState[0];

		public ContentUpdateService(Dispatcher dispatcher) {
			_dispatcher = dispatcher;
		}

		public bool Checking => _check != null;

		public string Error { get; private set; }

		public bool Checked { get; private set; }

		public bool HasUpdates => States.Any(s => s.Status == ContentStatus.UpdateAvailable);

		public event Action Changed;

		/// <summary>Checks the packages shortly after startup, and keeps checking them periodically.</summary>
		public void Start() {
			_timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = FirstCheck };
			_timer.Tick += async delegate {
				_timer.Interval = CheckInterval;
				await CheckAsync();
			};
			_timer.Start();
		}

		/// <summary>
		/// Shares an in-flight check the same way AppUpdateService.CheckAsync does. Changed is
		/// raised on the calling thread.
		/// </summary>
		public Task CheckAsync() {
			if (_downloads > 0)
				return Task.CompletedTask;

			if (_check != null)
				return _check;

			var task = CheckCoreAsync();
			if (!task.IsCompleted)
				_check = task;

			Changed?.Invoke();	// while a check is in flight
			return task;
		}

		public void BeginDownload() {
			_downloads++;
		}

		public void EndDownload() {
			_downloads--;
			// While other downloads remain, CheckAsync returns at once, so the real recheck
			// happens after the last one ends.
			CheckAsync();
		}

		private async Task CheckCoreAsync() {
			// The yield lets CheckAsync store the task as _check before any work starts.
			await Task.Yield();
			try {
				using (var downloader = PackageSource.CreateDownloader()) {
					var setup = PackageSource.CreateSetup(downloader);
					var environment = PackageSource.Environment;
					var states = await setup.CheckContentAsync(environment, _lifetime.Token);

					// Only the renderer is wanted here.
					var published = await System.Threading.Tasks.Task.Run(() => setup.FindAsync(new[] { "renderer-godot" }, environment, _lifetime.Token));
					// The renderer's state is added after the package states, so a successful
					// check always ends the list with it.
					states.Add(Renderer(published.FirstOrDefault()));
					States = states;
				}
				Checked = true;
				Error = null;

				Logger.Info("Game data check: " + string.Join(", ", States.Select(s => s.Id + " " + s.Status + (s.InstalledVersion == null ? "" : " " + s.InstalledVersion))));
			}
			catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
				return;
			} catch (Exception ex) {
				Error = ex.Message;

				Logger.Warning("Game data check failed: " + ex.Message);
			} finally {
				_check = null;
			}

			Changed?.Invoke();
		}

		/// <summary>What the Data page says about the 3D renderer — which is a package now, not anything compiled into the client.</summary>
		private static ContentState Renderer(CatalogEntry latest) {
			// Null when no installed renderer is recognized.
			var module = Controls.World3D.Godot.GodotRuntime.Find();
			var state = new ContentState {
				Id = "renderer-godot",
				Latest = latest,
				InstalledVersion = module?.Version?.ToString(3)
			};

			// No catalog entry gives Unavailable, and a recognized module without a version gives
			// Unrecognized. Otherwise the versions decide. Example: installed 4.2.1 and latest 4.3.0
			// give UpdateAvailable.
			if (latest == null) {
				state.Status = ContentStatus.Unavailable;
			} else if (module == null) {
				// No recognized renderer. Files present mean an update is available; none mean it was never downloaded.
				state.Status = Controls.World3D.Godot.GodotRuntime.AnyInstalled ? ContentStatus.UpdateAvailable : ContentStatus.NotInstalled;
			} else if (state.InstalledVersion == null) {
				state.Status = ContentStatus.Unrecognized;
			} else {
				state.Status = SemanticVersion.Parse(latest.Version).CompareTo(SemanticVersion.Parse(state.InstalledVersion)) > 0
					? ContentStatus.UpdateAvailable
					: ContentStatus.UpToDate;
			}

			return state;
		}

		public void Dispose() {
			_timer?.Stop();
			_lifetime.Cancel();
		}
	}

	/// <summary>The arguments the updater gives this executable: a switch that asks it to apply a downloaded update, and, for a relaunch, the process to wait for.</summary>
	internal sealed class UpdateArguments {
		/// <summary>The switch an update copy on disk is started with.</summary>
		public const string ApplySwitch = "--apply-update";

		private const string WaitSwitch = "--wait";

		private const string UpdatedSwitch = "--updated-from";

		private const string FailedSwitch = "--update-failed";

		/// <summary>True when this process was started to apply an update of itself.</summary>
		public bool Apply { get; private set; }

		/// <summary>The process to wait for — the application that asked for the update.</summary>
		public int? WaitProcessId { get; private set; }

		/// <summary>The version the process left behind, so the one that just restarted can tell the user what changed.</summary>
		public string UpdatedFrom { get; private set; }

		/// <summary>True when this process was relaunched because an update failed to apply.</summary>
		public bool Failed { get; private set; }

		/// <summary>The arguments that weren't ours.</summary>
		public string[] Remaining { get; private set; }

		/// <summary>
		/// Switch names ignore case, and value switches take the next argument. Example:
		/// ["--wait","123","x"] sets WaitProcessId 123 and leaves Remaining ["x"]. A non-number
		/// after --wait is used up and dropped, and a trailing --wait with no value stays in
		/// Remaining.
		/// </summary>
		public static UpdateArguments Parse(string[] args) {
			var parsed = new UpdateArguments();
			var keep = new List<string>();

			for (int i = 0; i < args.Length; i++) {
				var arg = args[i];
				if (Is(arg, ApplySwitch)) {
					parsed.Apply = true;
				} else if (Is(arg, FailedSwitch)) {
					parsed.Failed = true;
				} else if (Is(arg, WaitSwitch) && i + 1 < args.Length) {
					if (int.TryParse(args[++i], out var pid))
						parsed.WaitProcessId = pid;
				} else if (Is(arg, UpdatedSwitch) && i + 1 < args.Length) {
					parsed.UpdatedFrom = args[++i];
				} else {
					keep.Add(arg);
				}
			}

			parsed.Remaining = keep.ToArray();
			return parsed;
		}

		private static bool Is(string arg, string name) {
			return string.Equals(arg, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The same arguments, pointed at an update copy instead of this (locked) executable.</summary>
		public string[] ForApply(int waitProcessId) {
			// Remaining keeps its order and the switches go at the end. Example: Remaining ["x"]
			// and 42 give ["x","--apply-update","--wait","42"].
			return Remaining.Concat(new[] { ApplySwitch, WaitSwitch, waitProcessId.ToString() }).ToArray();
		}

		/// <summary>The same arguments again, carrying which version the process left behind.</summary>
		public string[] ForUpdated(string from) {
			return Remaining.Concat(new[] { UpdatedSwitch, from }).ToArray();
		}

		/// <summary>The same arguments with the failure flag set.</summary>
		public string[] ForFailed() {
			return Remaining.Concat(new[] { FailedSwitch }).ToArray();
		}
	}
}
