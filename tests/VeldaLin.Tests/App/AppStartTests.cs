/*
 * Checks start-up pieces that need no window: command-line parsing in AppArguments, how a
 * StartupLoginRequest fills Options for the connection, and UiHangGuard's detection of and warning
 * after a UI freeze.
 */
using VeldaLin.Platform;
using VeldaLin.Services;
using VeldaLin.Views.Dialogs;
using Xunit;

namespace VeldaLin.Tests.App
{
    public class AppStartTests
    {
        [Fact]
        public void TheCommandLineSetsNoUiAndTheLogLevelAndLeavesOtherArgumentsAlone()
        {
            // /noui and /LogLevel take effect, with "debug" giving LogLevel.DEBUG, while unknown
            // arguments such as --updated-from leave no error.
            AppArguments parsed = AppArguments.Parse(new[] { "--updated-from", "1.0", "/noui", "/LogLevel", "debug" });
            Assert.Equal((true, LogLevel.DEBUG, null), (parsed.NoUi, parsed.MinimumLevel, parsed.Error));

            // An unknown level leaves MinimumLevel null and reports the problem in Error rather
            // than throwing.
            parsed = AppArguments.Parse(new[] { "/LogLevel=loud" });
            Assert.Equal((false, (LogLevel?)null), (parsed.NoUi, parsed.MinimumLevel));
            Assert.NotNull(parsed.Error);
        }

        // The sign-in dialog's request becomes the options Connect reads: a login host and port only for Custom.
        [Fact]
        public void ASignInGivesTheAccountItsCredentialsAndServer()
        {
            var options = new Options.TestConfig { LoginServerIP = "kept" };
            // A preset other than 0 keeps the existing LoginServerIP and sets the port to 2106.
            new StartupLoginRequest(3, "alice", "pw", null, null, 0).ApplyTo(options);
            Assert.Equal(("alice", "pw", 3, "kept", 2106), (options.LoginName, options.Password, options.ServerPresetId, options.LoginServerIP, options.LoginServerPort));

            // Preset 0 takes host and port from the request.
            new StartupLoginRequest(0, "bob", "pw", "L2.exe", "127.0.0.1", 7777).ApplyTo(options);
            Assert.Equal(("bob", 0, "127.0.0.1", 7777), (options.LoginName, options.ServerPresetId, options.LoginServerIP, options.LoginServerPort));
        }

        [Fact]
        public void AGapBetweenFramesIsAFreezeAndTheWarningStaysForTheRecoveryWindow()
        {
            // Started at time 0 with a 2000 ms freeze threshold and a 15000 ms recovery window.
            var guard = new UiHangGuard(0, hangThresholdMs: 2000, recoveryWindowMs: 15000);
            guard.Beat(1000);
            Assert.False(guard.IsRecoveringFromHang(1500));
            // At 1500 the gap since the beat at 1000 is 500 ms; at 3000 it is 2000 ms, which
            // reaches the threshold and counts as a freeze.
            Assert.True(guard.IsRecoveringFromHang(3000));

            // This beat ends a 3000 ms gap, so the warning lasts until 4000 + 15000 = 19000, true
            // at 18999 and false at 19000 although regular beats continue.
            guard.Beat(4000);
            for (long now = 4500; now <= 19000; now += 500)
                guard.Beat(now);
            Assert.True(guard.IsRecoveringFromHang(18999));
            Assert.False(guard.IsRecoveringFromHang(19000));
        }
    }
}
