/*
 * The restart chain that installs a downloaded update. The program starts an update copy of itself
 * with --apply-update --wait <pid> (UpdateArguments.ForApply) and ends. The copy's start calls Apply:
 * it waits for that process to end, applies the pending update or rollback to PackageSource.Folder,
 * and starts the program again with --updated-from <the version left behind> or, when that failed,
 * with --update-failed. The reason of a failure stays in Packages/update-error.txt, where the
 * restarted program's AppUpdateService reads it through ReadError.
 */
using System;
using System.Diagnostics;
using System.IO;
using VeldaLin.Packages;

namespace VeldaLin.Infrastructure {
	internal static class AppUpdateStartup {
		/// <summary>How long the copy waits for the program it replaces to end.</summary>
		private const int ExitWaitMilliseconds = 30000;

		private static string ErrorPath => Path.Combine(PackageSource.Folder, "Packages", "update-error.txt");

		/// <summary>
		/// Runs in the update copy. <paramref name="relaunch"/> starts the program in PackageSource.Folder
		/// with the arguments it is given.
		/// </summary>
		public static void Apply(UpdateArguments arguments, Action<string[]> relaunch) {
			// The copy is the version being left behind.
			var from = UpdateManager.GetLocalVersion().ToString();
			string error;
			try {
				if (!WaitForExit(arguments.WaitProcessId)) {
					error = "VeldaLin did not close, so its files could not be replaced.";
				} else {
					var result = PackageSource.CreateAppUpdate(null).ApplyPending();
					error = result.Success ? null : result.Error;
				}
			} catch (Exception ex) {
				error = ex.Message;
			}

			if (error == null) {
				ClearError();
			} else {
				Directory.CreateDirectory(Path.GetDirectoryName(ErrorPath));
				File.WriteAllText(ErrorPath, error);
			}
			relaunch(error == null ? arguments.ForUpdated(from) : arguments.ForFailed());
		}

		/// <summary>The reason the last apply failed, or null.</summary>
		public static string ReadError() {
			return File.Exists(ErrorPath) ? File.ReadAllText(ErrorPath) : null;
		}

		public static void ClearError() {
			try {
				File.Delete(ErrorPath);
			}
			catch (IOException) {
				// a missing Packages folder, or the file in use: nothing to clear now
			}
			catch (UnauthorizedAccessException) {
			}
		}

		private static bool WaitForExit(int? processId) {
			if (processId == null)
				return true;

			try {
				using (var process = Process.GetProcessById(processId.Value))
					return process.WaitForExit(ExitWaitMilliseconds);
			}
			catch (ArgumentException) {
				return true;	// already ended
			}
		}
	}
}
