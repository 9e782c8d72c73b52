/*
 * The main window: the list of loaded accounts, which follows the account registry, and a tool bar
 * that loads an account config file and starts, stops or closes the selected account through the
 * account service, and opens the selected account's options window. The status bar shows the
 * selected account's state as the service publishes it, or the error of the last action, and the
 * program's update status; the Updates menu offers the update services' actions that their status
 * allows. A tray icon stands for the program (ShowBaloonTip shows a notice there) and brings the
 * window back on a double click.
 * "Packets..." opens the selected account's packet debugger. The statics tell the account host
 * whose config a file is and whether that account is already loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using VeldaLin.Controls.World3D.Godot;
using VeldaLin.Events;
using VeldaLin.Infrastructure;
using VeldaLin.Packages;
using VeldaLin.Platform;
using VeldaLin.Services;
using VeldaLin.Views.Dialogs;
using VeldaLin.Views.Settings;
using Forms = System.Windows.Forms;

namespace VeldaLin.Views.Main
{
    public partial class MainWindow : Window
    {
        private readonly Forms.NotifyIcon _trayIcon;
        private readonly IDisposable _stateSubscription;

        public MainWindow()
        {
            InitializeComponent();
            AccountList.ItemsSource = AccountManager.Instance.Contexts;
            _stateSubscription = App.EventBus.SubscribeOnUiThread<AccountStateChanged>(e =>
            {
                if (e.UniqueId == Selected?.UniqueId)
                    ShowState();
            });
            _trayIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = Title, Visible = true };
            _trayIcon.DoubleClick += (s, e) =>
            {
                WindowState = WindowState.Normal;
                Activate();
            };
            App.Updates.Changed += ShowUpdates;
            App.ContentUpdates.Changed += ShowUpdates;
            ShowUpdates();
        }

        private AccountContext Selected => AccountList.SelectedItem as AccountContext;

        /// <summary>
        /// The login name in an account config file, or null when the file has none or cannot be
        /// read.
        /// </summary>
        public static string GetAccountNameFromConfig(string path)
        {
            try
            {
                return (string)XDocument.Load(path).Root?.Element(nameof(OptionModel.LoginName));
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>True when a loaded account other than except has this login name (any case).</summary>
        public static bool IsAccountAlreadyLoaded(string name, AccountContext except)
        {
            return AccountManager.Instance.Contexts.Any(account => !ReferenceEquals(account, except)
                && String.Equals(account.LoginName, name, StringComparison.OrdinalIgnoreCase));
        }

        public void ShowBaloonTip(string title, string text, int timeoutMs)
        {
            _trayIcon.ShowBalloonTip(timeoutMs, title, text, Forms.ToolTipIcon.Info);
        }

        private async void Load_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Account config (*.xml)|*.xml|All files (*.*)|*.*" };
            if (WindowFocusHelper.ShowDialog(dialog, this) != true)
                return;
            AccountRuntime account = null;
            await Run(async () => account = await App.Accounts.LoadAsync(new AccountConfigSource(dialog.FileName)));
            // The list already follows the registry the account was added to.
            if (account != null)
                AccountList.SelectedItem = account;
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null)
                await Run(() => App.Accounts.StartAsync(Selected.UniqueId, manual: true));
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null)
                await Run(() => App.Accounts.StopAsync(Selected.UniqueId));
        }

        private async void Close_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null)
                await Run(() => App.Accounts.CloseAsync(Selected.UniqueId));
        }

        private void Packets_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null)
                new WinDebug(Selected).Show();
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null)
                new WinOptions { Owner = this, Context = Selected }.Show();
        }

        /// <summary>Runs an account action; a failure is shown in the status bar.</summary>
        private async Task Run(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex.Message);
                StatusText.Text = ex.Message;
            }
        }

        private void AccountList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ShowState();
        }

        private void ShowState()
        {
            AccountContext account = Selected;
            StatusText.Text = account == null ? "" : account.LoginName + ": " + App.Accounts.GetState(account.UniqueId);
        }

        /// <summary>The program's update status, with the notice of an update restart, and the actions it allows.</summary>
        private void ShowUpdates()
        {
            AppUpdateService updates = App.Updates;
            AppUpdateStatus status = updates.Status;
            UpdateStatusText.Text = (updates.UpdatedFrom != null ? updates.UpdatedNotice + " " : "") + status;
            CheckUpdateItem.IsEnabled = status.CanCheck;
            DownloadUpdateItem.IsEnabled = status.CanDownload;
            PauseUpdateItem.IsEnabled = status.CanPause;
            RetryUpdateItem.IsEnabled = status.CanRetry;
            DiscardUpdateItem.IsEnabled = status.CanDiscard;
            RollbackItem.IsEnabled = status.CanRollback;
            RollbackItem.Header = "Roll back to " + status.PreviousVersion;
            CancelRollbackItem.IsEnabled = status.CanCancelRollback;
            GameDataItem.IsEnabled = App.ContentUpdates.HasUpdates;
            Map3DItem.IsEnabled = !GodotRuntime.AnyInstalled;
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            await Run(App.Updates.CheckAsync);
        }

        private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            await Run(App.Updates.DownloadAsync);
        }

        private void PauseUpdate_Click(object sender, RoutedEventArgs e)
        {
            App.Updates.Pause();
        }

        private async void RetryUpdate_Click(object sender, RoutedEventArgs e)
        {
            await Run(App.Updates.RetryAsync);
        }

        private void DiscardUpdate_Click(object sender, RoutedEventArgs e)
        {
            App.Updates.Discard();
        }

        private async void Rollback_Click(object sender, RoutedEventArgs e)
        {
            await Run(App.Updates.RequestRollbackAsync);
        }

        private void CancelRollback_Click(object sender, RoutedEventArgs e)
        {
            App.Updates.CancelRollback();
        }

        private void GameData_Click(object sender, RoutedEventArgs e)
        {
            var ids = App.ContentUpdates.States.Where(s => s.Status == ContentStatus.UpdateAvailable).Select(s => s.Id).ToList();
            new WinContentDownload(ids) { Owner = this }.ShowDialog();
        }

        private void Map3D_Click(object sender, RoutedEventArgs e)
        {
            new WinContentDownload(new string[0], new[] { "renderer-godot" }) { Owner = this }.ShowDialog();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            App.Updates.Changed -= ShowUpdates;
            App.ContentUpdates.Changed -= ShowUpdates;
            _stateSubscription.Dispose();
            _trayIcon.Dispose();
        }
    }
}
