/*
 * A dictionary of a settings page's templates whose code-behind acts on one account: the window
 * that merges it (WinOptions) sets Context to the account it shows.
 */
using System.Windows;

namespace VeldaLin.Services
{
    public class ContextAwareResourceDictionary : ResourceDictionary
    {
        public IAccountContext Context { get; set; }
    }
}
