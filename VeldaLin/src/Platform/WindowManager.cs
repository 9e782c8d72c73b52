/*
 * Keeps at most one window per window type for an account, builds it by reflection from a type or
 * a short type name, and reuses it on later requests. A name is resolved through ResolveType, and
 * then GetWindow(Type) either refreshes the tracked instance with new content or creates a new
 * one, gives it the account context and records it in _windows. A Closed handler removes each
 * entry when its window closes. The Close methods remove an entry first and then close the window
 * along with the windows it owns, and CloseGamePopups passes over the types listed in
 * PersistentWindowTypeNames.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using VeldaLin;
using VeldaLin.Events;

namespace VeldaLin.Platform
{
    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// Given to every newly created window that implements IContextAware, cast to
        /// IAccountContext.
        /// </summary>
        private readonly AccountRuntime _context;
        // Keyed by the window type's full name.
        private readonly ConcurrentDictionary<string, Window> _windows = new ConcurrentDictionary<string, Window>();

        public WindowManager(AccountRuntime context)
        {
            _context = context;
        }

        public T GetWindow<T>(object owner = null, params object[] ctorArgs) where T : class
        {
            // The cast throws InvalidCastException when T does not match the created or tracked
            // window's type.
            return (T)GetWindow(typeof(T), owner, ctorArgs);
        }

        public object GetWindow(string windowTypeName, object owner = null, params object[] ctorArgs)
        {
            Type windowType = ResolveType(windowTypeName);
            // A name that no lookup strategy resolves is an error here, while CloseWindow and
            // HasWindow treat it as absent.
            if (windowType == null) throw new InvalidOperationException($"Window type {windowTypeName} not found.");
            return GetWindow(windowType, owner, ctorArgs);
        }

        public void ShowWindow(string windowTypeName, object owner = null, params object[] ctorArgs)
        {
            Window window = (Window)GetWindow(windowTypeName, owner, ctorArgs);
            window.Show();
        }

        public bool? ShowDialogWindow(string windowTypeName, object owner = null, params object[] ctorArgs)
        {
            Window window = (Window)GetWindow(windowTypeName, owner, ctorArgs);
            // The same owner is used both when a new window is created and when it is passed to
            // the dialog helper.
            return WindowFocusHelper.ShowDialog(window, owner as Window);
        }

        public void CloseWindow(string windowTypeName)
        {
            Type windowType = ResolveType(windowTypeName);
            if (windowType == null) return;
            // The entry is removed before Close, so the window's own Closed handler later finds
            // nothing to remove.
            if (_windows.TryRemove(windowType.FullName, out Window window)) Close(window);
        }

        public void CloseAllWindows()
        {
            // The snapshot lets entries be removed during the loop, because closing a window also
            // removes its entry through the Closed handler.
            foreach (var kvp in _windows.ToArray())
            {
                // TryRemove fails when a Closed handler removed the entry first, so no window is
                // closed twice from this loop.
                if (_windows.TryRemove(kvp.Key, out Window w)) Close(w);
            }
        }

        private static void Close(Window window)
        {
            // Owned windows are closed before their owner.
            foreach (var owned in window.OwnedWindows.OfType<Window>().ToArray()) Close(owned);

            try
            {
                window.Close();
            }
            catch (Exception)
            {
                // A window already disposed or closed needs no further work.
            }
        }

        // Closes every tracked window except the account-level ones.
        public void CloseGamePopups()
        {
            foreach (var kvp in _windows.ToArray())
            {
                // Only the short type name is compared, so a type named WinOptions in any
                // namespace is kept. A null value yields a null name, which matches nothing, so
                // that entry is removed.
                string typeName = kvp.Value?.GetType().Name;
                if (Array.IndexOf(PersistentWindowTypeNames, typeName) >= 0) continue;
                if (_windows.TryRemove(kvp.Key, out Window window)) Close(window);
            }
        }

        public bool HasWindow(string windowTypeName)
        {
            Type windowType = ResolveType(windowTypeName);
            return windowType != null && _windows.ContainsKey(windowType.FullName);
        }

        public object GetWindow(Type windowType, object owner = null, params object[] ctorArgs)
        {
            // Headless runs have no UI, so every path that shows or fetches a window fails here.
            if (App.IsHeadless)
                throw new InvalidOperationException("Account windows are unavailable in /NoUi mode.");

            // Keying by FullName makes a second request for the same type return the tracked
            // instance. Its constructor arguments are ignored except for the content refreshes
            // below.
            if (_windows.TryGetValue(windowType.FullName, out Window existing))
            {
                // On reuse, a string first argument replaces the NPC dialog's HTML. This is why a
                // second NPC chat updates the open dialog instead of opening another one.
                if (existing is VeldaLin.Views.Dialogs.WinNpcDialog npcDialog
                    && ctorArgs != null && ctorArgs.Length > 0
                    && ctorArgs[0] is string html)
                    npcDialog.SetHtml(html);
                if (existing is VeldaLin.Views.Dialogs.WinCommunityBoard boardDialog
                    && ctorArgs != null && ctorArgs.Length > 0
                    && ctorArgs[0] is string boardHtml)
                    boardDialog.SetHtml(boardHtml);
                if (existing is VeldaLin.Views.Dialogs.WinSkillTrainer trainerDialog
                    && ctorArgs != null && ctorArgs.Length > 0
                    && ctorArgs[0] is SkillTrainingListReceived trainingList)
                    trainerDialog.SetList(trainingList);
                // Unlike the checks above, the workshop reloads from a first argument of any type,
                // so a null first argument is passed through too.
                if (existing is VeldaLin.Views.Dialogs.WinWorkshop workshopDialog
                    && ctorArgs != null && ctorArgs.Length > 0)
                    workshopDialog.Load(ctorArgs[0]);
                // A reused window takes the current owner.
                WindowFocusHelper.SetOwnerAndRestoreFocus(existing, owner as Window ?? Application.Current.MainWindow);
                return existing;
            }

            Window window;
            try
            {
                // Activator picks the constructor whose parameters match the runtime types of
                // ctorArgs. If no constructor matches, MissingMethodException is thrown and
                // reported below.
                window = (Window)Activator.CreateInstance(windowType, ctorArgs);
                if (window is IContextAware contextAware) contextAware.Context = (IAccountContext)_context;
            }
            catch (MissingMethodException ex)
            {
                // For example, ctorArgs { "abc", null } gives "String, null" in the message.
                string argTypes = ctorArgs == null || ctorArgs.Length == 0
                    ? "no arguments"
                    : string.Join(", ", ctorArgs.Select(a => a?.GetType().Name ?? "null"));
                throw new InvalidOperationException($"No matching constructor found for {windowType.Name} with: {argTypes}.", ex);
            }

            // The indexer overwrites any entry for the same key instead of failing.
            _windows[windowType.FullName] = window;

            EventHandler closedHandler = null;
            // The handler unsubscribes itself before removing the entry, so the window's event no
            // longer refers to this closure. It removes the entry only while it still holds this
            // window, so a newer window of the type stays tracked.
            closedHandler = (_, __) =>
            {
                window.Closed -= closedHandler;
                _windows.TryRemove(new System.Collections.Generic.KeyValuePair<string, Window>(windowType.FullName, window));
            };
            window.Closed += closedHandler;

            // With no owner window given, the main window becomes the owner.
            WindowFocusHelper.SetOwnerAndRestoreFocus(window, owner as Window ?? Application.Current.MainWindow);
            return window;
        }

        private static Type ResolveType(string windowTypeName)
        {
            // This first attempt handles assembly-qualified names and types from this assembly or
            // mscorlib.
            Type resolved = Type.GetType(windowTypeName);
            if (resolved != null) return resolved;

            foreach (string ns in _windowNamespaces)
            {
                // For example, "WinNpcDialog" becomes "VeldaLin.Views.Dialogs.WinNpcDialog,
                // VeldaLin", and each namespace is tried in array order.
                resolved = Type.GetType($"{ns}.{windowTypeName}, VeldaLin");
                if (resolved != null) return resolved;
            }

            // A dotted name is taken as a full name and searched in every loaded assembly, and the
            // first match wins. The namespace prefixes below are then not tried.
            if (windowTypeName.Contains("."))
            {
                return AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(windowTypeName, throwOnError: false))
                    .FirstOrDefault(t => t != null);
            }

            // This last pass looks for the short name under each known namespace in every loaded
            // assembly, for window types defined outside VeldaLin.
            foreach (string ns in _windowNamespaces)
            {
                string fullName = $"{ns}.{windowTypeName}";
                resolved = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(fullName, throwOnError: false))
                    .FirstOrDefault(t => t != null);
                if (resolved != null) return resolved;
            }

            return null;
        }

        // Account-level windows that survive a game-window popup cleanup.
        private static readonly string[] PersistentWindowTypeNames =
        {
            "WinOptions",
            "WinDebug",
            "WinWorldMap",
            "WinGlobalMap",
            "WinGlobalSettings",
            "WinMacro",
            "WinScriptBuilder",
            "WinJsHelp",
            "WinStartup",
            "WinPrompt",
            "WinAccountOptionsValidation",
            "WinServer",
            "WinChars",
            "WinCreateChar",
            "WinClassTree"
        };

        /// <summary>
        /// The order matters, since the first namespace containing the name wins.
        /// </summary>
        private static string[] _windowNamespaces = new[]
        {
            "VeldaLin.Views.Dialogs",
            "VeldaLin.Views.Settings",
            "VeldaLin.Windows"
        };
    }
}
