/*
 * One account as the WPF program holds it: the core runtime plus the name the program's windows
 * give it and the attack log its alert page shows. Its options (Option) are bound to it from the
 * start and filled when an account config is loaded into them. When the game server tells the item
 * auction's next lot, the account shows it (WinItemAuctionNext), unless the program runs without
 * windows.
 */
using System.Collections.ObjectModel;
using System.Windows;
using VeldaLin.Events;
using VeldaLin.Platform;
using VeldaLin.Views.Dialogs;

namespace VeldaLin.Services
{
    public class AccountContext : AccountRuntime
    {
        public AccountContext()
        {
            options = new Option(this);
            EventBus.SubscribeOnUiThread<ItemAuctionInfo>(ShowItemAuction);
        }

        /// <summary>The name the account list and the account's windows show for this account.</summary>
        public string Title { get; private set; }

        /// <summary>
        /// The account's own window, owner of the dialogs its views open; null lets them take the
        /// program's active window.
        /// </summary>
        public Window OwnerWindow { get; set; }

        /// <summary>Who attacked the character and when, changed on the interface thread; the combat code that adds to it is not here.</summary>
        public ObservableCollection<AttackLogEntry> AttackLog { get; } = new ObservableCollection<AttackLogEntry>();

        public void SetAccountTitle(string title)
        {
            Title = title;
        }

        private void ShowItemAuction(ItemAuctionInfo info)
        {
            if (App.IsHeadless)
                return;
            var dialog = new WinItemAuctionNext();
            dialog.SetInfo(info);
            WindowFocusHelper.SetOwnerAndRestoreFocus(dialog, OwnerWindow);
            dialog.Show();
        }
    }
}
