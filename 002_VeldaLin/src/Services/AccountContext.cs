/*
 * One account as the WPF program holds it: the core runtime plus the name the program's windows
 * give it. Its options (Option) are bound to it from the start and filled when an account config
 * is loaded into them.
 */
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

        public void SetAccountTitle(string title)
        {
            Title = title;
        }
    }
}
