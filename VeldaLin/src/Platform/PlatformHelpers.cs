/*
 * Holds WPF-side helpers. UiHangGuard decides from render-frame timestamps whether the UI is
 * frozen or has just recovered. ObservableObject raises change notices only for real changes, and
 * WindowFocusHelper picks a dialog owner and hands focus back to it afterwards. EventBusExtensions
 * runs bus handlers on the UI thread, and WpfNotificationService shows a tray balloon while the
 * main window is minimized. The window, event and notice helpers find the running Application
 * through ApplicationShell whenever they need a window or a dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using VeldaLin.Views.Main;
using ApplicationShell = System.Windows.Application;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace VeldaLin.Platform
{
    /// <summary>
    /// Presentation-independent UI liveness decision: a gap between render-frame beats counts as a
    /// freeze, and the warning state stays on for a while after the frames resume.
    /// </summary>
    public sealed class UiHangGuard
    {
        private readonly long _hangThresholdMs;
        private readonly long _recoveryWindowMs;
        private long _lastBeatMs;
        private long _recoveredAtMs;

        /// <param name="nowMs">Current monotonic millisecond stamp</param>
        /// <param name="hangThresholdMs">A render gap this long counts as a UI freeze</param>
        /// <param name="recoveryWindowMs">How long after a gap the warning state is sticky</param>
        public UiHangGuard(long nowMs, long hangThresholdMs = 2000, long recoveryWindowMs = 15000)
        {
            _hangThresholdMs = hangThresholdMs;
            _recoveryWindowMs = recoveryWindowMs;
            _lastBeatMs = nowMs;
            // long.MinValue means no freeze has happened yet. IsRecoveringFromHang tests for it
            // first, so nowMs - long.MinValue is never computed.
            _recoveredAtMs = long.MinValue;
        }

        /// <summary>Called once per render frame; a long gap since the previous call is a freeze</summary>
        public void Beat(long nowMs)
        {
            // The gap is measured from the previous beat. With threshold 2000 and window 15000,
            // beats at 0 and 3000 mark a recovery at 3000, and IsRecoveringFromHang stays true
            // through 17999.
            if (nowMs - _lastBeatMs >= _hangThresholdMs)
                _recoveredAtMs = nowMs;
            _lastBeatMs = nowMs;
        }

        /// <summary>True while frames are frozen right now, or only just recovered from one</summary>
        public bool IsRecoveringFromHang(long nowMs) =>
            nowMs - _lastBeatMs >= _hangThresholdMs ||
            (_recoveredAtMs != long.MinValue && nowMs - _recoveredAtMs < _recoveryWindowMs);
    }

    /// <summary>
    /// Small WPF INotifyPropertyChanged base for thin view models.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Assigns the value and raises PropertyChanged only when it differs under the default
        /// comparer; the result tells the caller whether anything changed. When the name is
        /// omitted, it comes from the calling member.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Dialog ownership helper: names the owner of a dialog and returns focus to it when the
    /// dialog closes.
    /// </summary>
    public static class WindowFocusHelper
    {
        /// <summary>
        /// Assigns an owner to an unshown window and re-activates it when the window
        /// closes, so z-order returns to the caller instead of hiding behind it.
        /// </summary>
        public static void SetOwnerAndRestoreFocus(Window window, Window? owner)
        {
            if (window is null)
                return;

            // With no owner given, the active application window is used, or else the main window.
            owner = ResolveOwner(owner);
            // A window is never made its own owner.
            if (owner is not null && !ReferenceEquals(window, owner))
                window.Owner = owner;

            // When the window closes, the handler re-activates the Owner actually set on it,
            // falling back to the resolved owner.
            window.Closed += (_, _) => ActivateOwner(window.Owner ?? owner);
        }

        /// <summary>Shows a modal dialog with an owner and re-activates the owner afterwards</summary>
        public static bool? ShowDialog(Window window, Window? owner)
        {
            SetOwnerAndRestoreFocus(window, owner);
            try
            {
                // The finally block re-activates the owner even when ShowDialog throws.
                return window.ShowDialog();
            }
            finally
            {
                ActivateOwner(window.Owner ?? owner);
            }
        }

        /// <summary>
        /// Owner-assigning modal dialog; after ShowDialog returns, the owner is
        /// re-activated so z-order does not leave the dialog hidden behind it.
        /// </summary>
        public static bool? ShowDialog(Microsoft.Win32.CommonDialog dialog, Window? owner)
        {
            // CommonDialog has no Closed event, so the owner is re-activated from finally, even
            // when ShowDialog throws.
            owner = ResolveOwner(owner);
            try
            {
                return owner is null
                    ? dialog.ShowDialog()
                    : dialog.ShowDialog(owner);
            }
            finally
            {
                ActivateOwner(owner);
            }
        }

        /// <summary>
        /// Re-activates the owner at idle priority, so the dialog finishes closing first;
        /// a hidden or minimized owner is left alone.
        /// </summary>
        public static void ActivateOwner(Window? owner)
        {
            owner = ResolveOwner(owner);
            if (owner is null)
                return;

            // ApplicationIdle priority delays activation until pending dispatcher work, including
            // the dialog's closing, is done. Visibility and minimized state are checked only when
            // the activation actually runs.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    if (!owner.IsVisible)
                        return;

                    if (owner.WindowState == WindowState.Minimized)
                        return;

                    owner.Activate();
                    owner.Focus();
                }));
        }

        private static Window? ResolveOwner(Window? owner)
        {
            if (owner is not null)
                return owner;

            // Returns null when there is no Application, or when it has neither an active window
            // nor a main window.
            return ApplicationShell.Current?.Windows.OfType<Window>()
                       .FirstOrDefault(w => w.IsActive)
                ?? ApplicationShell.Current?.MainWindow;
        }
    }

    /// <summary>Event bus subscriptions whose handlers run on the UI thread.</summary>
    public static class EventBusExtensions
    {
        public static IDisposable SubscribeOnUiThread<T>(this IEventBus bus, Action<T> handler) where T : IAppEvent
        {
            if (bus is null)
                throw new ArgumentNullException(nameof(bus));
            if (handler is null)
                throw new ArgumentNullException(nameof(handler));

            // On the UI thread the handler runs inline. From any other thread it is queued with
            // InvokeAsync and the publisher does not wait. With no Application or dispatcher, the
            // event is dropped.
            Action<T> marshalled = e =>
            {
                if (ApplicationShell.Current?.Dispatcher?.CheckAccess() ?? false)
                {
                    handler(e);
                    return;
                }

                ApplicationShell.Current?.Dispatcher?.InvokeAsync(() => handler(e));
            };
            // The returned wrapper disposes the bus subscription and keeps a strong reference to
            // marshalled for as long as the wrapper itself is reachable.
            return new KeepAliveDisposable(bus.Subscribe<T>(marshalled), marshalled);
        }

        /// <summary>Keeps the wrapping delegate reachable for as long as the subscription lives.</summary>
        private sealed class KeepAliveDisposable : IDisposable
        {
            private readonly IDisposable _inner;
            private readonly object _keepAlive;

            public KeepAliveDisposable(IDisposable inner, object keepAlive)
            {
                _inner = inner;
                _keepAlive = keepAlive;
            }

            public void Dispose() => _inner.Dispose();
        }
    }

    /// <summary>Shows notifications as a tray balloon while the main window is minimized.</summary>
    public sealed class WpfNotificationService : INotificationService
    {
        public void Notify(string title, string message)
        {
            var app = ApplicationShell.Current;
            if (app is null)
                return;

            // A call from another thread re-enters Notify on the UI thread and blocks until it has
            // run.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => Notify(title, message));
                return;
            }

            var main = app.MainWindow as MainWindow;
            // Only a minimized MainWindow gets the eight-second balloon. In every other case,
            // including a main window of another type, the notice is dropped.
            if (main?.WindowState == WindowState.Minimized)
                main.ShowBaloonTip(title, message, 8000);
        }
    }
}
