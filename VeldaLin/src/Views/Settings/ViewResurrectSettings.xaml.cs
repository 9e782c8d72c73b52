/*
 * Code-behind for the resurrect target picker. Ticking a name calls TryToLaunch on the options'
 * resurrectListItem, and unticking calls TryToStop. An unticked name is also dropped from the
 * launcher's name list and Guids map once it appears in none of the options' name list, the party
 * and the pet list. Opening the drop-down first adds every pet whose SummonType is 2, giving each
 * new name a fresh Guid. Reads of the shared PetList happen under its _lock.
 */
using VeldaLin.Entities;
using VeldaLin.Queues;
using VeldaLin.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VeldaLin.Views.Settings
{
    public partial class ViewResurrectSettings : ContextAwareResourceDictionary
    {
        public ViewResurrectSettings()
        {
            InitializeComponent();
        }

        private void chBoxRessurectItemList_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox == null)
                return;

            var nameCheck = checkBox.DataContext as Options.NameCheck;
            if (nameCheck == null)
                return;

            var partyLauncher = (Context.options as Option)?.resurrectListItem;
            if (partyLauncher == null)
                return;

            // The selection is stored before acting, and a null IsChecked counts as unchecked.
            nameCheck.IsSelected = checkBox.IsChecked ?? false;
            if (checkBox.IsChecked ?? false)
            {
                partyLauncher.TryToLaunch(nameCheck.Name);
            }
            else
            {
                partyLauncher.TryToStop(nameCheck.Name);

                bool inPetList;
                lock (Context.PetList._lock)
                {
                    // Only the result is copied out, so the lock is released before the other
                    // lookups run.
                    inPetList = Context.PetList.ContainsDisplayName(nameCheck.Name);
                }

                // Names that still belong to the account list, the party or the pet list stay
                // listed. Only names found nowhere are removed, together with their Guid.
                if (!Context.options.NameList.Contains(nameCheck.Name) &&
                    !Context.PartyList.ContainsName(nameCheck.Name) &&
                    !inPetList)
                {
                    partyLauncher.NameList.Remove(nameCheck);
                    if (partyLauncher.Guids.ContainsKey(nameCheck.Name))
                        partyLauncher.Guids.Remove(nameCheck.Name);
                }
            }
        }

        private void ResurrectTargets_DropDownOpened(object sender, System.EventArgs e)
        {
            var partyLauncher = (Context?.options as Option)?.resurrectListItem;
            if (partyLauncher == null)
                return;

            string[] summonNames;
            lock (Context.PetList._lock)
            {
                // ToArray snapshots the names inside the lock, so the loop below runs without
                // holding it.
                summonNames = Context.PetList
                    .Where(pet => pet.SummonType == 2)
                    .Select(pet => pet.DisplayName)
                    .ToArray();
            }

            foreach (var name in summonNames)
            {
                partyLauncher.NameList.AddName(name);
                // Names that already have a Guid keep it; only new names get one.
                if (!partyLauncher.Guids.ContainsKey(name))
                    partyLauncher.Guids.Add(name, System.Guid.NewGuid());
            }

            (sender as ComboBox)?.Items.Refresh();
        }
    }
}
