/*
 * The program's start. It reads the command line (/NoUi runs without a window, /LogLevel x sets
 * the log level for this run; a process started with --apply-update is an update copy, which
 * installs the pending update, starts the program again and ends), loads the global settings and
 * applies what they hold for logging and rendering, routes collection synchronization to WPF and
 * gives the packet debugger's hex editor the theme's colours.
 * It then creates the program's event bus, the account registry, the account list the windows
 * show and the account service over the WPF account host, and starts the update checks of the
 * program and of its game data. With a window it offers missing game data for download, shows the
 * sign-in dialog when the settings ask for it (a sign-in there loads an account with those
 * credentials and logs it in; closing the dialog ends the program), and shows the main window.
 * Last, when the settings turn the MCP server on, it serves the MCP tools (with or without a
 * window). On exit a downloaded update is handed to an update copy, the MCP server stops, and
 * the log is written out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows;
using VeldaLin.Core.Mcp;
using VeldaLin.Core.Mcp.Tools;
using VeldaLin.Infrastructure;
using VeldaLin.Mcp.Tools;
using VeldaLin.Packages;
using VeldaLin.Platform;
using VeldaLin.Services;
using VeldaLin.Views.Dialogs;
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

        /// <summary>Checks, downloads and rolls back the program's updates; null in an update copy.</summary>
        internal static AppUpdateService Updates { get; private set; }

        /// <summary>Checks the game data and the 3D viewer for updates; null in an update copy.</summary>
        internal static ContentUpdateService ContentUpdates { get; private set; }

        /// <summary>How long a sign-in from the startup dialog may take to reach the world.</summary>
        private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(1);

        private UpdateArguments _updateArguments;
        private MainWindow _mainWindow;
        private McpServer _mcp;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _updateArguments = UpdateArguments.Parse(e.Args);
            if (_updateArguments.Apply)
            {
                AppUpdateStartup.Apply(_updateArguments, StartProgram);
                Shutdown();
                return;
            }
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
            McpServiceLocator.UseRegistry(registry);
            AccountManager.Instance = new AccountManager(registry, Dispatcher);
            Accounts = new AccountService(registry, new WpfAccountHost(), EventBus);

            Updates = new AppUpdateService(Dispatcher);
            Updates.Start(_updateArguments);
            ContentUpdates = new ContentUpdateService(Dispatcher);
            ContentUpdates.Start();

            if (IsHeadless)
            {
                StartMcpServer(config.Mcp);
                return;
            }
            // The dialogs come before the main window, and the first window WPF sees becomes
            // MainWindow: closing one must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            List<string> missing = RequiredContent.Missing(AppDomain.CurrentDomain.BaseDirectory);
            if (missing.Count > 0)
                new WinContentDownload(missing).ShowDialog();
            if (GlobalConfig.Instance.Window.ShowStartupSplash)
            {
                var startup = new WinStartup { PrepareWorkspace = PrepareWorkspace };
                startup.ShowDialog();
                if (startup.LoginRequest == null && !startup.OpenWorkspaceRequested)
                {
                    Shutdown();
                    return;
                }
                if (startup.LoginRequest != null)
                    LogIn(startup.LoginRequest);
            }
            PrepareWorkspace();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
            StartMcpServer(config.Mcp);
        }

        /// <summary>
        /// When the settings turn it on, serves the MCP tools on 127.0.0.1; a port that cannot be
        /// had is logged and the program goes on without it.
        /// </summary>
        private void StartMcpServer(GlobalMcpSettings settings)
        {
            if (!settings.Enabled)
                return;
            int port = settings.Port;
            McpServiceLocator.Accounts = Accounts;
            _mcp = new McpServer();
            _mcp.Register(new CreateCharacterTool());
            _mcp.Register(new RunBotAutomationTool());
            _mcp.Register(new OpenAccountTool());
            _mcp.Register(new ManageAccountConfigTool());
            _mcp.Register(new ManageAccountScriptsTool());
            try
            {
                _mcp.Start(port);
            }
            catch (SocketException ex)
            {
                Logger.Warning("MCP server on port " + port + ": " + ex.Message);
            }
        }

        /// <summary>Builds the main window once; the sign-in dialog calls it while it waits.</summary>
        private void PrepareWorkspace()
        {
            _mainWindow = _mainWindow ?? new MainWindow();
            MainWindow = _mainWindow;
        }

        /// <summary>
        /// Loads an account without a config file, gives it the dialog's credentials and server,
        /// and logs it in; the outcome goes to the log, the account's state to the main window.
        /// </summary>
        private static async void LogIn(StartupLoginRequest request)
        {
            try
            {
                AccountRuntime account = await Accounts.LoadAsync(new AccountConfigSource());
                request.ApplyTo(account.options);
                LoginResult result = await Accounts.LoginAsync(account.UniqueId, LoginTimeout);
                if (!result.Succeeded)
                    Logger.Warning(request.Username + ": " + result);
            }
            catch (Exception ex)
            {
                Logger.Warning(request.Username + ": " + ex.Message);
            }
        }

        /// <summary>Starts this program's executable with these arguments.</summary>
        private static void StartProgram(string[] args)
        {
            var start = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            Process.Start(start)?.Dispose();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (Updates != null)
            {
                // A downloaded update or a requested rollback is installed by an update copy once
                // this process has ended (AppUpdateStartup).
                if (Updates.Status.State == AppUpdateState.Ready)
                    StartProgram(_updateArguments.ForApply(Environment.ProcessId));
                Updates.Dispose();
                ContentUpdates.Dispose();
            }
            _mcp?.Dispose();
            // The log writer is a background thread: entries still queued would be lost.
            Logger.Shutdown(TimeSpan.FromSeconds(2));
            base.OnExit(e);
        }
    }
}
