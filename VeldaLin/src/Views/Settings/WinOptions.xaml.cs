/*
 * The options window of one account: the settings pages (the SettingsTemplate descriptions of
 * VeldaLin.Options) listed by category, and the selected page's title, description and view. A
 * page's view is the template its dictionary (ViewAlertSettings, ViewJSVariables, ...) holds for
 * its description; the views edit the account's options in memory, and Save writes them to the
 * account config file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using VeldaLin.Options;
using VeldaLin.Services;

namespace VeldaLin.Views.Settings
{
    public partial class WinOptions : Window
    {
        public WinOptions()
        {
            InitializeComponent();
            var pages = typeof(SettingsTemplate).Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(SettingsTemplate)) && !type.IsAbstract)
                .Select(type => (SettingsTemplate)Activator.CreateInstance(type))
                .OrderBy(page => page.Category).ThenBy(page => page.Name)
                .ToList();
            var view = new ListCollectionView(pages);
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SettingsTemplate.Category)));
            Pages.ItemsSource = view;
            Pages.SelectedIndex = 0;
        }

        /// <summary>The account the pages show and edit; the pages bind to it as the window's DataContext.</summary>
        public IAccountContext Context
        {
            get { return DataContext as IAccountContext; }
            set
            {
                foreach (ContextAwareResourceDictionary page in Resources.MergedDictionaries.OfType<ContextAwareResourceDictionary>())
                    page.Context = value;
                DataContext = value;
                Title = "Options - " + value?.LoginName;
                SaveButton.IsEnabled = !string.IsNullOrEmpty(value?.ConfigPath);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveStatus.Text = Context.options.Save(Context.ConfigPath) ? "Saved." : "Not saved: see the log.";
        }
    }
}
