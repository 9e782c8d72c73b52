/*
 * Code-behind for the attack alert log. A row's delete button removes that row's entry from the
 * account's AttackLog, and the clear button empties the log. Both do nothing when the context is
 * not an AccountContext or has no log.
 */
using VeldaLin.Services;
using System.Windows;
using System.Windows.Controls;

namespace VeldaLin.Views.Settings
{
    public partial class ViewAlertSettings : ContextAwareResourceDictionary
    {
        public ViewAlertSettings()
        {
            InitializeComponent();
        }

        private void btnDeleteAttackLog_Click(object sender, RoutedEventArgs e)
        {
            var entry = (sender as Button)?.DataContext as AttackLogEntry;
            (Context as AccountContext)?.AttackLog?.Remove(entry);
        }

        private void btnClearAttackLog_Click(object sender, RoutedEventArgs e)
        {
            (Context as AccountContext)?.AttackLog?.Clear();
        }
    }
}
