/*
 * The program's start. It reads the command line (/NoUi runs without a window, /LogLevel x sets
 * the log level for this run), loads the global settings and applies what they hold for logging
 * and rendering, routes collection synchronization to WPF and gives the packet debugger's hex
 * editor the theme's colours. It then creates the program's event bus, the account registry, the
 * account list the windows show and the account service over the WPF account host, and shows the
 * main window unless it runs without one. On exit the log is written out.
 */
using System;
using System.Windows;
using VeldaLin.Platform;
using VeldaLin.Services;
using VeldaLin.Views.Main;

namespace VeldaLin
{
    public partial class App : Application
    {
        /// <summary>True when started with /NoUi: no window is shown.</summary>
        public static bool IsHeadless { get; private set; }

        /// <summary>The program's event bus; each account has one of its own besides.</summary>
        public static IEventBus EventBus { get; private set; }

        /// <summary>Loads, starts, stops and closes the accounts.</summary>
        public static AccountService Accounts { get; private set; }

        /// <summary>
        /// Routes commands to the accounts when the program runs without a window; null until a
        /// front end that has no window sets one.
        /// </summary>
        public static IAccountRouter Router { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppArguments arguments = AppArguments.Parse(e.Args);
            IsHeadless = arguments.NoUi;
            if (arguments.Error != null)
                Logger.Warning(arguments.Error);
            // The override outranks the saved level set below, for this run only.
            if (arguments.MinimumLevel.HasValue)
                Logger.MinimumLevelOverride = arguments.MinimumLevel;

            GlobalConfig config = GlobalConfig.Instance;
            Logger.MinimumLevel = config.MinimumLogLevel;
            config.ApplyLogRotation();
            GraphicsRenderingManager.Apply(config.Appearance.UseGpuAcceleration);
            WpfCollectionSynchronization.Configure();
            HexEditThemeBridge.Initialize();

            EventBus = new EventBus();
            var registry = new AccountRegistry();
            AccountManager.Instance = new AccountManager(registry, Dispatcher);
            Accounts = new AccountService(registry, new WpfAccountHost(), EventBus);

            if (IsHeadless)
                return;
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The log writer is a background thread: entries still queued would be lost.
            Logger.Shutdown(TimeSpan.FromSeconds(2));
            base.OnExit(e);
        }
    }
}
