/*
 * What the main window's update status line says and which of the Updates menu's actions are on,
 * as AppUpdateStatus decides them from one snapshot of the service.
 */
namespace VeldaLin.Tests.Updates
{
    using System.Linq;
    using VeldaLin.Infrastructure;
    using Xunit;

    public sealed class AppUpdateStatusTests
    {
        // The actions that are on, in the menu's order: check, download, pause, retry, discard, roll back, cancel the rollback.
        static string Actions(AppUpdateStatus s) => string.Concat(new[] { s.CanCheck, s.CanDownload, s.CanPause, s.CanRetry, s.CanDiscard, s.CanRollback, s.CanCancelRollback }.Select(on => on ? "1" : "0"));

        [Fact]
        public void TheStatusLineAndTheActionsFollowTheState()
        {
            var off = new AppUpdateStatus { DisabledReason = "Updates are off: this is a development build folder." };
            Assert.Equal((off.DisabledReason, "0000000"), (off.ToString(), Actions(off)));
            var checking = new AppUpdateStatus { Checking = true, State = AppUpdateState.Available, Version = "1.1.0", PreviousVersion = "0.9.0" };
            Assert.Equal(("Checking for updates...", "0100010"), (checking.ToString(), Actions(checking)));
            var paused = new AppUpdateStatus { State = AppUpdateState.Available, Version = "1.1.0", Paused = true };
            Assert.Equal(("VeldaLin 1.1.0 is available; its download is paused.", "1100000"), (paused.ToString(), Actions(paused)));
            var downloading = new AppUpdateStatus { State = AppUpdateState.Downloading, Version = "1.1.0", DownloadSize = 200, Received = 50 };
            Assert.Equal(("Downloading VeldaLin 1.1.0: 25%", "0010000"), (downloading.ToString(), Actions(downloading)));
            var ready = new AppUpdateStatus { State = AppUpdateState.Ready, Version = "1.1.0", PreviousVersion = "0.9.0" };
            Assert.Equal(("VeldaLin 1.1.0 is downloaded and is installed when VeldaLin ends.", "1000110"), (ready.ToString(), Actions(ready)));
            var rollback = new AppUpdateStatus { State = AppUpdateState.Ready, Version = "0.9.0", IsRollback = true, PreviousVersion = "0.9.0" };
            Assert.Equal(("VeldaLin goes back to 0.9.0 when it ends.", "1000001"), (rollback.ToString(), Actions(rollback)));
            var failed = new AppUpdateStatus { State = AppUpdateState.Failed, Version = "1.1.0", ApplyFailed = true, Error = "VeldaLin.exe is in use." };
            Assert.Equal(("VeldaLin 1.1.0 could not be installed: VeldaLin.exe is in use.", "1001100"), (failed.ToString(), Actions(failed)));
            var upToDate = new AppUpdateStatus { LastCheckResult = "VeldaLin is up to date." };
            Assert.Equal(("VeldaLin is up to date.", "1000000"), (upToDate.ToString(), Actions(upToDate)));
        }
    }
}
