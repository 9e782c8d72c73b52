/*
 * One snapshot of the program's update as AppUpdateService publishes it. A new one replaces the old
 * whole, so a reader sees values that belong together. Which members are set depends on State.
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
	}
}
