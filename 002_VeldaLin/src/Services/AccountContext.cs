/*
 * One account as the WPF program holds it: the core runtime plus the name the program's windows
 * give it and the attack log its alert page shows. Its options (Option) are bound to it from the
 * start and filled when an account config is loaded into them.
 */
using System.Collections.ObjectModel;

namespace VeldaLin.Services
{
    public class AccountContext : AccountRuntime
    {
        public AccountContext()
        {
            options = new Option(this);
        }

        /// <summary>The name the account list and the account's windows show for this account.</summary>
        public string Title { get; private set; }

        /// <summary>Who attacked the character and when, changed on the interface thread; the combat code that adds to it is not here.</summary>
        public ObservableCollection<AttackLogEntry> AttackLog { get; } = new ObservableCollection<AttackLogEntry>();

        public void SetAccountTitle(string title)
        {
            Title = title;
        }
    }
}
