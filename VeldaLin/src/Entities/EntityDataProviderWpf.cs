/*
 * Hooks custom-data reloads. Cached entity data, item templates and icons are cleared at once on
 * whatever thread raised the event. Then a refresh is queued on the WPF dispatcher at Background
 * priority, and it asks every account's inventory, pet inventory and skill entries to re-read
 * their info.
 */
using VeldaLin.Data;
using VeldaLin.Entities;
using VeldaLin.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace VeldaLin.Entities
{
    /// <summary>
    /// Configures the entity data provider and refreshes live item and skill
    /// entities whenever custom data is reloaded.
    /// </summary>
    public static class EntityDataProviderWpf
    {
        public static void Configure()
        {
            EntityDataProviderDefaults.Configure();
            // Removing the handler before adding it keeps a single subscription however often
            // Configure runs.
            CustomDataState.Reloaded -= OnCustomDataReloaded;
            CustomDataState.Reloaded += OnCustomDataReloaded;
        }

        private static void OnCustomDataReloaded()
        {
            EntityDataProviderDefaults.ClearCaches();
            L2ItemTemplateCache.Clear();
            Infrastructure.Utils.ClearIconCache();

            var dispatcher = Application.Current?.Dispatcher;
            // With no WPF application, the caches are still cleared but no refresh is queued.
            if (dispatcher == null)
                return;
            dispatcher.BeginInvoke(
                (Action)RefreshLiveEntities,
                DispatcherPriority.Background);
        }

        private static void RefreshLiveEntities()
        {
            var contexts = AccountManager.Instance?.Contexts.ToArray()
                ?? new AccountContext[0];
            foreach (var account in contexts)
            {
                // If enumerating one account throws, a warning is logged and the loop goes on to
                // the next account; Refresh swallows failures of single SetInfo calls.
                try
                {
                    foreach (var item in Snapshot(account.Inventory).Concat(Snapshot(account.PetInventory)))
                        Refresh(item.SetInfo);
                    foreach (var skill in Snapshot(account.SkillsList))
                        Refresh(skill.SetInfo);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Custom data: could not refresh account entities: " + ex.Message);
                }
            }
        }

        private static T[] Snapshot<T>(L2EntityCollection<T> collection) where T : L2Entity
        {
            if (collection == null)
                return new T[0];
            // Copies the collection under its lock, so SetInfo later runs without holding that
            // lock.
            lock (collection._lock)
                return collection.ToArray();
        }

        private static void Refresh(Action action)
        {
            try { action(); }
            catch (Exception) { /* a reload must not take down the whole process */ }
        }
    }
}
