/*
 * One snapshot of the program's update as AppUpdateService publishes it. A new one replaces the old
 * whole, so a reader sees values that belong together. Which members are set depends on State.
 * From it follow the status line (ToString) and the actions the status allows (Can...).
 */
using System;

namespace VeldaLin.Infrastructure {
	public sealed class AppUpdateStatus {
		public AppUpdateState State { get; set; }

		public bool Checking { get; set; }

		public DateTime? LastCheckUtc { get; set; }

		public string LastCheckResult { get; set; }

		/// <summary>Why updates are off; null while they are on.</summary>
		public string DisabledReason { get; set; }

		/// <summary>What a rollback would go back to, or null.</summary>
		public string PreviousVersion { get; set; }

		/// <summary>The version offered, downloading, failed or ready.</summary>
		public string Version { get; set; }

		public long DownloadSize { get; set; }

		public long Received { get; set; }

		public bool IsRollback { get; set; }

		/// <summary>The last restart could not install the update.</summary>
		public bool ApplyFailed { get; set; }

		public bool Paused { get; set; }

		public string Error { get; set; }

		// The service's actions that this status allows (the main window's Updates menu).
		public bool CanCheck => DisabledReason == null && !Checking && State != AppUpdateState.Downloading;

		public bool CanDownload => State == AppUpdateState.Available;

		public bool CanPause => State == AppUpdateState.Downloading;

		public bool CanRetry => State == AppUpdateState.Failed;

		public bool CanDiscard => State == AppUpdateState.Ready && !IsRollback || State == AppUpdateState.Failed && ApplyFailed;

		public bool CanRollback => PreviousVersion != null && !IsRollback;

		public bool CanCancelRollback => IsRollback;

		/// <summary>The status line: what the program's update is at, in words.</summary>
		public override string ToString() {
			if (DisabledReason != null)
				return DisabledReason;
			if (Checking)
				return "Checking for updates...";
			switch (State) {
				case AppUpdateState.Downloading:
					return "Downloading VeldaLin " + Version + ": " + (DownloadSize > 0 ? Received * 100 / DownloadSize : 0) + "%";
				case AppUpdateState.Failed:
					return (ApplyFailed ? "VeldaLin " + Version + " could not be installed: " : "The update failed: ") + Error;
				case AppUpdateState.Available:
					return "VeldaLin " + Version + " is available" + (Paused ? "; its download is paused." : ".");
				case AppUpdateState.Ready:
					return IsRollback ? "VeldaLin goes back to " + Version + " when it ends." : "VeldaLin " + Version + " is downloaded and is installed when VeldaLin ends.";
				default:
					return LastCheckResult ?? "";
			}
		}
	}
}
