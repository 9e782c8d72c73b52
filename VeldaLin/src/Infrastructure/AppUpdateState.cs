/*
 * What AppUpdateService reports about the program's own update, in the order its Publish tries
 * them. None also stands for "up to date" and for "updates are off" (see DisabledReason).
 */
namespace VeldaLin.Infrastructure {
	public enum AppUpdateState {
		None,
		Downloading,
		Failed,
		Available,
		Ready
	}
}
