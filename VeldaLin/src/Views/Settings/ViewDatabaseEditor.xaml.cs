/*
 * Code-behind that only loads the database editor view's markup.
 */
using VeldaLin.Services;

namespace VeldaLin.Views.Settings
{
    public partial class ViewDatabaseEditor : ContextAwareResourceDictionary
    {
        public ViewDatabaseEditor()
        {
            InitializeComponent();
        }
    }
}
