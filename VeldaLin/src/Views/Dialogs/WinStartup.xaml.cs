/*
 * Runs the startup sign-in dialog: it fills the server list, validates the account fields, reads a
 * custom client's login host and port from the l2.ini beside the chosen executable, and then
 * closes with either a login request or a request to open the workspace. Both exit paths first
 * save the startup preference and then run the caller's PrepareWorkspace callback while the dialog
 * is still open, disabling the form until it finishes. The isClosed, isReadingIni and
 * isPreparingWorkspace flags are shared by the async handlers: they keep work that finishes late
 * from touching a closed window and keep the buttons enabled only when an action can proceed.
 * Separately, a set of looping storyboards draws rising embers on the background canvas and an
 * entrance storyboard fades the panels in; both are skipped when Windows client-area animation is
 * turned off.
 */
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace VeldaLin.Views.Dialogs
{
    public partial class WinStartup : Window
    {
        /// <summary>
        /// True while PrepareWorkspace runs; blocks re-entry into Connect, Skip and Browse and
        /// keeps Connect disabled.
        /// </summary>
        private bool isPreparingWorkspace;
        /// <summary>
        /// Set by the Closed handler so that code resuming after an await does not update or act on
        /// a closed window.
        /// </summary>
        private bool isClosed;
        /// <summary>
        /// True while l2.ini is read on a worker thread; CanConnect and the Browse button both
        /// respect it.
        /// </summary>
        private bool isReadingIni;
        /// <summary>
        /// Re-entrancy guard for the two-way copy between PasswordInput and PasswordMirror.
        /// </summary>
        private bool syncingPassword;
        private DispatcherTimer capsLockTimer;
        /// <summary>
        /// The last executable chosen in Browse; it is compared after the await to drop results
        /// from an earlier selection.
        /// </summary>
        private string customExePath;
        /// <summary>
        /// Null until l2.ini yields a ServerAddr, so a custom selection cannot connect without a
        /// host.
        /// </summary>
        private string customLoginHost;
        private int customLoginPort;

        /// <summary>
        /// Set only by a successful Connect, just before DialogResult becomes true.
        /// </summary>
        public StartupLoginRequest LoginRequest { get; private set; }
        /// <summary>
        /// Set only by Skip; DialogResult is false both here and when the dialog is simply closed,
        /// so the caller needs this flag to tell the two apart.
        /// </summary>
        public bool OpenWorkspaceRequested { get; private set; }
        /// <summary>
        /// Optional callback supplied by the caller; it runs on the UI thread before the dialog
        /// closes on either exit path.
        /// </summary>
        public Action PrepareWorkspace { get; set; }

        public WinStartup()
        {
            InitializeComponent();

            Version version = typeof(WinStartup).Assembly.GetName().Version;
            AppVersionText.Text = "v" + (version == null ? "0.0.0" : version.ToString(3));

            // Passwords are wiped on every close path, including the close button and Alt+F4, and
            // the Caps Lock poll stops.
            Closed += (_, __) =>
            {
                isClosed = true;
                capsLockTimer?.Stop();
                PasswordInput.Clear();
                PasswordMirror.Clear();
            };

            InitializeAtmosphere();

            // Shrink the 1040x660 design so it fits on small work areas.
            double scale = Math.Min(1.0, Math.Min((SystemParameters.WorkArea.Width - 32) / 1040.0, (SystemParameters.WorkArea.Height - 32) / 660.0));
            // Example: with a 1280x680 work area the ratios are 1248/1040 = 1.2 and 648/660 ≈
            // 0.98, so the scale is 0.98 and the window becomes about 1021x648; the Viewbox in the
            // markup shrinks the fixed 1040x660 layout to match. Larger screens are capped at 1.0.
            Width = 1040 * scale;
            Height = 660 * scale;

            try
            {
                // Presets with Id 0 are dropped and the Custom entry is appended last, so Custom
                // appears exactly once, at the end of the list.
                List<ServerConnectionPreset> presets = ServerPresetCatalog.Load()
                    .Where(p => p.Id != ServerConnectionPreset.CustomSelectionId).ToList();
                presets.Add(ServerConnectionPreset.Custom);
                ServerPicker.ItemsSource = presets;

                int rememberedId = GlobalConfig.Instance.Window.StartupServerPresetId;
                // A negative remembered id means no preference; an id missing from the list leaves
                // SelectedItem null and falls through to the first preset.
                if (rememberedId >= 0)
                {
                    ServerPicker.SelectedItem = presets.FirstOrDefault(p => p.Id == rememberedId);
                }
                if (ServerPicker.SelectedItem == null)
                {
                    ServerPicker.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                // If loading fails, the picker still offers Custom so the user can connect through
                // a client's l2.ini or open the workspace.
                ServerPicker.ItemsSource = new[] { ServerConnectionPreset.Custom };
                ServerPicker.SelectedIndex = 0;
                StatusText.Text = "Server presets could not be loaded. Use Custom or open the workspace to check the database.";
            }
            // Runs after the selection is made so the custom panel and the Connect button match
            // the initial choice.
            UpdateServerState();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The atmosphere checks IsLoaded and IsVisible, so it can only start here, not in the
            // constructor.
            UpdateAtmosphere();
            PlayEntrance();
            // Poll Caps Lock while the dialog is open so the hint stays in
            // sync with the keyboard.
            capsLockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            capsLockTimer.Tick += (_, __) => UpdateCapsLockHint();
            capsLockTimer.Start();
            UpdateCapsLockHint();
            UsernameInput.Focus();
        }

        private void UpdateCapsLockHint()
        {
            // Toggled reports the Caps Lock latch state rather than whether the key is currently
            // held down.
            bool capsLockOn = (Keyboard.GetKeyStates(Key.Capital) & KeyStates.Toggled) == KeyStates.Toggled;
            CapsLockText.Visibility = capsLockOn ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            // Setting PasswordMirror.Text raises PasswordMirror_Changed, which would write back to
            // PasswordInput; the flag ends that loop after one copy.
            if (syncingPassword)
            {
                return;
            }

            syncingPassword = true;
            try
            {
                // PasswordInput stays the value that Connect reads, so both boxes always hold the
                // same text.
                PasswordMirror.Text = PasswordInput.Password;
            }
            finally
            {
                syncingPassword = false;
            }
        }

        private void PasswordMirror_Changed(object sender, TextChangedEventArgs e)
        {
            if (syncingPassword)
            {
                return;
            }

            syncingPassword = true;
            try
            {
                PasswordInput.Password = PasswordMirror.Text;
            }
            finally
            {
                syncingPassword = false;
            }
        }

        private void ShowPassword_Click(object sender, RoutedEventArgs e)
        {
            // Only one of the overlapping boxes is visible at a time; the other stays in sync
            // through the change handlers.
            if (PasswordMirror.Visibility == Visibility.Visible)
            {
                PasswordMirror.Visibility = Visibility.Collapsed;
                PasswordInput.Visibility = Visibility.Visible;
                ShowPasswordButton.Content = "show";
                PasswordInput.Focus();
            }
            else
            {
                PasswordInput.Visibility = Visibility.Collapsed;
                PasswordMirror.Visibility = Visibility.Visible;
                ShowPasswordButton.Content = "hide";
                PasswordMirror.Focus();
                // Moves the caret to the end so typing continues after the revealed text instead
                // of before it.
                PasswordMirror.CaretIndex = PasswordMirror.Text.Length;
            }
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // Let controls and hyperlinks handle their own clicks; drag only
            // from blank window surface. Content elements are not visuals, so
            // they are walked through their logical parent.
            DependencyObject item = e.OriginalSource as DependencyObject;
            // The walk stops at the window itself, which is also a Control; otherwise every press
            // would count as a control click and no drag could ever start.
            while (item != null && item != this)
            {
                if (item is Control || item is Hyperlink)
                {
                    return;
                }

                // Visual and Visual3D nodes use the visual tree, while Runs and other content
                // elements fall back to their logical parent.
                if (item is Visual || item is Visual3D)
                {
                    item = VisualTreeHelper.GetParent(item);
                }
                else if (item is FrameworkContentElement fce)
                {
                    item = fce.Parent;
                }
                else
                {
                    item = LogicalTreeHelper.GetParent(item);
                }
            }

            // Marking the event handled stops it from reaching anything else before DragMove takes
            // over the mouse.
            e.Handled = true;
            DragMove();
        }

        private bool IsCustomSelected => (ServerPicker.SelectedItem as ServerConnectionPreset)?.Id == ServerConnectionPreset.CustomSelectionId;

        /// <summary>
        /// A custom selection can connect only after its host has been read, and never while a read
        /// is still in progress.
        /// </summary>
        private bool CanConnect => ServerPicker.SelectedItem != null && !isReadingIni
                                    && (!IsCustomSelected || !string.IsNullOrEmpty(customLoginHost));

        private void Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if the named elements are not wired up yet, since UpdateServerState
            // uses them.
            if (ConnectButton == null)
            {
                return;
            }
            UpdateServerState();
            if (StatusText != null)
            {
                // Clears any earlier validation or error text that no longer applies to the new
                // server choice.
                StatusText.Text = string.Empty;
            }
        }

        private void UpdateServerState()
        {
            CustomClientPanel.Visibility = IsCustomSelected ? Visibility.Visible : Visibility.Collapsed;
            // The same enable rule is used in SetPreparingState, so keep the two in step.
            ConnectButton.IsEnabled = !isPreparingWorkspace && CanConnect;
        }

        private async void BrowseClient_Click(object sender, RoutedEventArgs e)
        {
            // Prevents a second file dialog or read while one is running or while the workspace is
            // being prepared.
            if (isPreparingWorkspace || isReadingIni)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Select Lineage II L2.exe",
                FileName = "L2.exe",
                DefaultExt = ".exe",
                Filter = "Lineage II client (L2.exe)|L2.exe|Executable files (*.exe)|*.exe|All files (*.*)|*.*",
                Multiselect = false
            };
            try
            {
                // Opens the dialog in the folder of the last chosen executable; any of the path
                // exceptions below simply leaves the dialog's default folder.
                string initialDirectory = System.IO.Path.GetDirectoryName(customExePath ?? string.Empty);
                if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
                {
                    dialog.InitialDirectory = initialDirectory;
                }
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            catch (PathTooLongException)
            {
            }

            if (WindowFocusHelper.ShowDialog(dialog, this) != true)
            {
                return;
            }

            string exePath = dialog.FileName;
            // The old host and port are cleared before reading, so a failed read leaves the custom
            // choice unable to connect rather than pointing at the previous server.
            customExePath = exePath;
            customLoginHost = null;
            customLoginPort = 0;
            ClientPathInput.Text = exePath;
            ClientPathInput.ToolTip = exePath;
            CustomServerText.Text = "Reading l2.ini…";
            StatusText.Text = string.Empty;
            // Disabling Browse and setting the flag together keep a second read from starting
            // while this one is pending.
            isReadingIni = true;
            BrowseClientButton.IsEnabled = false;
            UpdateServerState();

            try
            {
                string iniPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exePath) ?? string.Empty, "l2.ini");
                // File access runs on the thread pool; exceptions thrown inside surface at the
                // await and are handled by the catch below.
                var server = await Task.Run(() =>
                {
                    if (!File.Exists(iniPath))
                    {
                        throw new FileNotFoundException("l2.ini was not found next to the selected L2.exe.");
                    }

                    int iniEncoding;
                    // Line endings are normalised to \n before splitting, so CRLF and LF files
                    // produce the same lines.
                    string[] lines = L2IniReader.DecodeFile(iniPath, out iniEncoding)
                        .Replace("\r\n", "\n").Split('\n');
                    string host = L2IniReader.FindIniValue(lines, "ServerAddr");
                    if (string.IsNullOrWhiteSpace(host))
                    {
                        throw new InvalidDataException("No ServerAddr value was found in l2.ini.");
                    }

                    // A missing, non-numeric or out-of-range port such as 0 or 70000 falls back to
                    // the Custom preset's LoginPort, while a missing host is an error.
                    if (!int.TryParse(L2IniReader.FindIniValue(lines, "ServerPort"), out int port)
                        || port < 1 || port > 65535)
                    {
                        port = ServerConnectionPreset.Custom.LoginPort;
                    }

                    return Tuple.Create(host.Trim(), port);
                });

                // Drops the result if the window closed or a different executable is now selected.
                if (isClosed || customExePath != exePath)
                {
                    return;
                }
                customLoginHost = server.Item1;
                customLoginPort = server.Item2;
                CustomServerText.Text = "Login server: " + customLoginHost + ":" + customLoginPort;
            }
            catch (Exception ex)
            {
                // The same guard applies to failures, so a stale error does not overwrite the
                // current state.
                if (isClosed || customExePath != exePath)
                {
                    return;
                }
                CustomServerText.Text = "Select L2.exe. The login server is read from l2.ini in the same folder.";
                StatusText.Text = "The login server could not be read: " + ex.Message;
            }
            finally
            {
                // Always runs, even after the early returns above, so the read flag never stays
                // set.
                isReadingIni = false;
                if (!isClosed)
                {
                    // Browse stays disabled if workspace preparation began during the read.
                    BrowseClientButton.IsEnabled = !isPreparingWorkspace;
                    UpdateServerState();
                }
            }
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (isPreparingWorkspace)
            {
                return;
            }

            ServerConnectionPreset preset = ServerPicker.SelectedItem as ServerConnectionPreset;
            if (preset == null)
            {
                StatusText.Text = "Choose a server to continue.";
                return;
            }

            // An Id of 0 takes the custom path and needs the host read from l2.ini.
            if (preset.Id == ServerConnectionPreset.CustomSelectionId && string.IsNullOrEmpty(customLoginHost))
            {
                StatusText.Text = "Select your L2.exe to read the login server.";
                BrowseClientButton.Focus();
                return;
            }

            // The name is trimmed, but the password is checked only for emptiness and is sent
            // exactly as typed.
            string username = UsernameInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(username))
            {
                StatusText.Text = "Enter your account username.";
                UsernameInput.Focus();
                return;
            }

            if (string.IsNullOrEmpty(PasswordInput.Password))
            {
                StatusText.Text = "Enter your account password.";
                PasswordInput.Focus();
                return;
            }

            // Remembered for the next start; it is persisted by the Save call inside
            // SavePreference.
            int previousPresetId = GlobalConfig.Instance.Window.StartupServerPresetId;
            GlobalConfig.Instance.Window.StartupServerPresetId = preset.Id;
            // Nothing else happens if the settings cannot be saved; the error is already shown and
            // the remembered preset is restored like the splash setting.
            if (!SavePreference())
            {
                GlobalConfig.Instance.Window.StartupServerPresetId = previousPresetId;
                return;
            }

            // Prepare the workspace while the login window is still open.
            if (!await TryPrepareWorkspaceAsync())
            {
                return;
            }

            // The password is read after the await; the form is disabled during preparation, so it
            // has not changed. Only the custom path carries the exe path, host and port.
            LoginRequest = preset.Id == ServerConnectionPreset.CustomSelectionId
                ? new StartupLoginRequest(ServerConnectionPreset.CustomSelectionId,
                    username, PasswordInput.Password, customExePath, customLoginHost, customLoginPort)
                : new StartupLoginRequest(preset.Id, username, PasswordInput.Password, null, null, 0);
            PasswordInput.Clear();
            PasswordMirror.Clear();
            // Setting DialogResult closes the modal dialog and returns true to ShowDialog.
            DialogResult = true;
        }

        private bool SavePreference()
        {
            // Kept so that the in-memory setting can be restored if Save throws, which keeps
            // memory and file consistent.
            bool previous = GlobalConfig.Instance.Window.ShowStartupSplash;
            try
            {
                // An indeterminate checkbox counts as unchecked, so the splash stays enabled.
                GlobalConfig.Instance.Window.ShowStartupSplash = !DoNotShowAgain.IsChecked.GetValueOrDefault();
                GlobalConfig.Instance.Save();
                return true;
            }
            catch (Exception)
            {
                GlobalConfig.Instance.Window.ShowStartupSplash = previous;
                StatusText.Text = "The startup preference could not be saved. Check access to the settings folder.";
                return false;
            }
        }

        private async void Skip_Click(object sender, RoutedEventArgs e)
        {
            if (isPreparingWorkspace)
            {
                return;
            }

            if (!SavePreference())
            {
                return;
            }

            // Skipping needs no credentials, so they are wiped before the workspace is prepared.
            PasswordInput.Clear();
            PasswordMirror.Clear();
            if (!await TryPrepareWorkspaceAsync())
            {
                return;
            }
            OpenWorkspaceRequested = true;
            DialogResult = false;
        }

        private async Task<bool> TryPrepareWorkspaceAsync()
        {
            if (PrepareWorkspace == null)
            {
                // Without a callback there is nothing to prepare; success simply means the window
                // is still open.
                return !isClosed;
            }

            isPreparingWorkspace = true;
            SetPreparingState(true);
            StatusText.Text = "Opening workspace…";
            try
            {
                // Queuing at Background priority lets the disabled form and status text render
                // before the synchronous callback blocks the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!isClosed)
                    {
                        PrepareWorkspace();
                    }
                }, DispatcherPriority.Background);
                // A close during preparation counts as failure, so the callers do not set a result
                // on a closed window.
                return !isClosed;
            }
            catch (Exception ex)
            {
                if (!isClosed)
                {
                    Logger.Error("Workspace preparation failed: " + ex.Message);
                    StatusText.Text = "The workspace could not be opened. Please try again.";
                }
                // Returns false after an error; the caller then leaves the dialog open so the user
                // can try again.
                return false;
            }
            finally
            {
                // Cleared before SetPreparingState so that the Connect enable rule sees
                // preparation as finished.
                isPreparingWorkspace = false;
                if (!isClosed)
                {
                    SetPreparingState(false);
                }
            }
        }

        private void SetPreparingState(bool preparing)
        {
            bool canEdit = !preparing;
            ServerPicker.IsEnabled = canEdit;
            UsernameInput.IsEnabled = canEdit;
            PasswordInput.IsEnabled = canEdit;
            PasswordMirror.IsEnabled = canEdit;
            ShowPasswordButton.IsEnabled = canEdit;
            DoNotShowAgain.IsEnabled = canEdit;
            SkipButton.IsEnabled = canEdit;
            // Browse stays disabled while an ini read is still running, even after preparation
            // ends.
            BrowseClientButton.IsEnabled = canEdit && !isReadingIni;
            ConnectButton.IsEnabled = !preparing && CanConnect;
            ConnectButton.Content = preparing ? "Opening workspace…" : "Connect";
        }


        private void Close_Click(object sender, RoutedEventArgs e)
        {
            PasswordInput.Clear();
            PasswordMirror.Clear();
            Close();
        }

        /// <summary>
        /// In the item template the fallback ellipse is the Grid's first child and the image the
        /// second.
        /// </summary>
        private void Favicon_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Keep the startup UI functional if a favicon asset is missing:
            // the first child of the same container is its fallback icon.
            Image image = sender as Image;
            if (!(image?.Parent is Grid container))
            {
                return;
            }

            image.Visibility = Visibility.Collapsed;
            if (container.Children.Count > 0)
            {
                container.Children[0].Visibility = Visibility.Visible;
            }
            e.Handled = true;
        }

        /// <summary>
        /// One controllable storyboard per ember; an empty list means the effect is not running.
        /// </summary>
        private readonly List<Storyboard> atmosphereAnimations = new List<Storyboard>();
        private readonly Random atmosphereRandom = new Random();

        private void InitializeAtmosphere()
        {
            // Visibility, minimise and the system animation setting all decide whether the effect
            // should run.
            IsVisibleChanged += Atmosphere_VisibilityChanged;
            StateChanged += Atmosphere_StateChanged;
            Unloaded += Atmosphere_Unloaded;
            Closed += Atmosphere_Closed;
            // This event is static, so the window stays referenced until it unsubscribes in
            // Atmosphere_Closed.
            SystemParameters.StaticPropertyChanged += Atmosphere_SystemSettingsChanged;
        }

        private void Atmosphere_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateAtmosphere();
        }

        private void Atmosphere_StateChanged(object sender, EventArgs e)
        {
            UpdateAtmosphere();
        }

        private void Atmosphere_Unloaded(object sender, RoutedEventArgs e)
        {
            StopAtmosphere();
        }

        private void Atmosphere_SystemSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null name means all settings may have changed, so only those and
            // ClientAreaAnimation are handled.
            if (!string.IsNullOrEmpty(e.PropertyName)
                && e.PropertyName != nameof(SystemParameters.ClientAreaAnimation))
            {
                return;
            }

            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }

            // The static event can be raised off the UI thread, so the update is marshalled to the
            // window's dispatcher.
            if (Dispatcher.CheckAccess())
            {
                UpdateAtmosphere();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)UpdateAtmosphere);
            }
        }

        private bool atmosphereClosed;

        private void Atmosphere_Closed(object sender, EventArgs e)
        {
            // Every subscription made in InitializeAtmosphere is undone here, including this
            // handler itself.
            atmosphereClosed = true;
            SystemParameters.StaticPropertyChanged -= Atmosphere_SystemSettingsChanged;
            IsVisibleChanged -= Atmosphere_VisibilityChanged;
            StateChanged -= Atmosphere_StateChanged;
            Unloaded -= Atmosphere_Unloaded;
            Closed -= Atmosphere_Closed;
            StopAtmosphere();
        }

        private void UpdateAtmosphere()
        {
            // Stops and clears the effect whenever it should not show, so it is rebuilt fresh when
            // it may run again.
            if (atmosphereClosed || !IsLoaded || !IsVisible
                || WindowState == WindowState.Minimized
                || !SystemParameters.ClientAreaAnimation)
            {
                StopAtmosphere();
                return;
            }

            // Makes repeated calls harmless: embers are created only when none exist.
            if (atmosphereAnimations.Count > 0)
            {
                return;
            }

            var emberBrush = new RadialGradientBrush();
            emberBrush.GradientStops.Add(new GradientStop(Color.FromArgb(245, 255, 225, 160), 0));
            emberBrush.GradientStops.Add(new GradientStop(Color.FromArgb(215, 244, 174, 78), 0.12));
            emberBrush.GradientStops.Add(new GradientStop(Color.FromArgb(65, 235, 137, 46), 0.40));
            emberBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 235, 137, 46), 1));
            // Freezing lets all 38 embers share one read-only brush.
            emberBrush.Freeze();

            for (int index = 0; index < 38; index++)
            {
                // Radius 6 to 15, duration 19 to 40 s, sway 10 to 30 px; each ember is 1.5 times
                // taller than wide.
                double radius = 6 + (atmosphereRandom.NextDouble() * 9);
                double duration = 19 + (atmosphereRandom.NextDouble() * 21);
                double sway = 10 + (atmosphereRandom.NextDouble() * 20);
                var ember = new Ellipse
                {
                    Width = radius,
                    Height = radius * 1.5,
                    Fill = emberBrush,
                    Opacity = 0,
                    IsHitTestVisible = false,
                    RenderTransform = new TranslateTransform()
                };
                // Left positions span 12 to 1012, inside the 1040-wide design.
                Canvas.SetLeft(ember, 12 + (atmosphereRandom.NextDouble() * 1000));
                AtmosphereCanvas.Children.Add(ember);

                // Moves from 680, just below the 660-high canvas, to -25, just above it, so each
                // ember enters and leaves out of view.
                var rise = new DoubleAnimation(680, -25, TimeSpan.FromSeconds(duration));
                // Each half cycle lasts duration/2 and then reverses, so one sway out and back
                // fills a rise; for 30 s that is 15 s each way.
                var drift = new DoubleAnimation(-sway, sway, TimeSpan.FromSeconds(duration / 2))
                {
                    AutoReverse = true
                };
                // Opacity rises to a peak of 0.45 to 0.85 by 18%, dips to 70% of it at 55%,
                // returns by 75% and fades to zero at the end.
                double peakOpacity = 0.45 + (atmosphereRandom.NextDouble() * 0.40);
                var fade = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(duration)
                };
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(peakOpacity, KeyTime.FromPercent(0.18)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(peakOpacity * 0.70, KeyTime.FromPercent(0.55)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(peakOpacity, KeyTime.FromPercent(0.75)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

                var storyboard = new Storyboard
                {
                    Duration = TimeSpan.FromSeconds(duration),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // Caps this storyboard at 30 frames per second to limit rendering work.
                Timeline.SetDesiredFrameRate(storyboard, 30);
                AddAtmosphereAnimation(storyboard, rise, ember,
                    "(UIElement.RenderTransform).(TranslateTransform.Y)");
                AddAtmosphereAnimation(storyboard, drift, ember,
                    "(UIElement.RenderTransform).(TranslateTransform.X)");
                AddAtmosphereAnimation(storyboard, fade, ember, "Opacity");
                // Begun as controllable so that Seek and Remove in StopAtmosphere work against the
                // same canvas.
                storyboard.Begin(AtmosphereCanvas, true);
                // A random start offset keeps the embers out of step, so they do not all rise
                // together.
                storyboard.Seek(AtmosphereCanvas, TimeSpan.FromSeconds(atmosphereRandom.NextDouble() * duration), TimeSeekOrigin.BeginTime);
                atmosphereAnimations.Add(storyboard);
            }
        }

        private static void AddAtmosphereAnimation(Storyboard storyboard, Timeline animation, Ellipse ember, string property)
        {
            Storyboard.SetTarget(animation, ember);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            storyboard.Children.Add(animation);
        }

        private void StopAtmosphere()
        {
            foreach (Storyboard storyboard in atmosphereAnimations)
            {
                // Remove must use the same object passed to Begin, or the animations keep running.
                storyboard.Remove(AtmosphereCanvas);
            }
            atmosphereAnimations.Clear();
            // Removing the ellipses drops the old embers so the next UpdateAtmosphere can build a
            // new set.
            AtmosphereCanvas.Children.Clear();
        }

        private void PlayEntrance()
        {
            // With animation off, elements keep their markup opacity because AddEntrance never
            // sets them to 0.
            if (!SystemParameters.ClientAreaAnimation)
            {
                return;
            }

            var storyboard = new Storyboard();
            // Delays of 0, 140, 260 and 400 ms stagger the fade from the header down to the
            // footer.
            AddEntrance(storyboard, HeaderPanel, 0, true);
            AddEntrance(storyboard, CopyPanel, 140, true);
            AddEntrance(storyboard, FormPanel, 260, true);
            AddEntrance(storyboard, DoNotShowAgain, 400, false);
            AddEntrance(storyboard, SkipButton, 400, false);
            storyboard.Begin(this);
        }

        private static void AddEntrance(Storyboard storyboard, FrameworkElement element, int delayMs, bool rise)
        {
            // Hidden at once so that elements waiting for a delayed start do not flash before
            // their fade.
            element.Opacity = 0;
            var delay = TimeSpan.FromMilliseconds(delayMs);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450)) { BeginTime = delay, EasingFunction = ease };
            Storyboard.SetTarget(fade, element);
            Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
            storyboard.Children.Add(fade);

            // Only elements whose markup declares a TranslateTransform may rise; the checkbox and
            // Skip button have none, so they only fade.
            if (!rise)
            {
                return;
            }

            ((TranslateTransform)element.RenderTransform).Y = 14;
            var slide = new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(560)) { BeginTime = delay, EasingFunction = ease };
            Storyboard.SetTarget(slide, element);
            Storyboard.SetTargetProperty(slide, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
            storyboard.Children.Add(slide);
        }
    }
}
