/*
 * One script of an account: its name, its JavaScript source and whether it runs with the account.
 * Start runs the source in a Jint engine of its own, with the account as the global `context` and
 * the account's script variables (OptionModel.JsVariablesList) as globals; the functions it defines
 * stay there, and notify calls the one named after a session event ("OnEnter", "OnLogout") if the
 * script has it. Stop ends the script: a run in progress is cancelled and no event reaches it any
 * more. A fault of the script is logged and ends only that run or call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Jint;
using Jint.Native.Function;
using VeldaLin.Entities;
using VeldaLin.Enums;

namespace VeldaLin.JavaScript
{
    public class Script
    {
        private readonly object _lock = new object();
        private Engine _engine;
        private CancellationTokenSource _cancel;

        public string Name { get; set; }
        public string Source { get; set; }
        public bool IsEnabled { get; set; }

        [XmlIgnore]
        public IAccountContext context { get; set; }

        /// <summary>Sets IsEnabled as saved; a script set disabled is stopped.</summary>
        public void RestoreEnabledState(bool enabled)
        {
            IsEnabled = enabled;
            if (!enabled)
                Stop();
        }

        public void Start()
        {
            Stop();
            var cancel = new CancellationTokenSource();
            _cancel = cancel;
            lock (_lock)
            {
                _engine = new Engine(options => options.CancellationToken(cancel.Token));
                _engine.SetValue("context", context);
                if (context?.options != null)
                {
                    foreach (JsVariable variable in context.options.JsVariablesList)
                        _engine.SetValue(variable.Name, variable.Type == JsVariableTypes.Integer && int.TryParse(variable.Value as string, out int number) ? number : variable.Value);
                }
                try
                {
                    _engine.Execute(Source ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Script " + Name);
                    _engine = null;
                }
            }
        }

        public Task StartAsync()
        {
            return Task.Run(Start);
        }

        public void Stop()
        {
            // Cancelled outside the lock, which a run in progress holds.
            _cancel?.Cancel();
            lock (_lock)
                _engine = null;
        }

        public void notify(string name, object[] args)
        {
            lock (_lock)
            {
                if (_engine == null || !(_engine.GetValue(name) is Function))
                    return;
                try
                {
                    _engine.Invoke(name, args ?? Array.Empty<object>());
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Script " + Name + ", " + name);
                }
            }
        }
    }
}
