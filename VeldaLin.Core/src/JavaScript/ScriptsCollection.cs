/*
 * The scripts of one account (Option.ScriptsList): a script added without an account is given this
 * collection's, and notify passes a session event on to every script.
 */
using System;

namespace VeldaLin.JavaScript
{
    public class ScriptsCollection<T> : SafeList<T>, IScriptsCollection where T : Script
    {
        private readonly IAccountContext _account;

        public ScriptsCollection()
        {
        }

        public ScriptsCollection(IAccountContext account)
        {
            _account = account;
        }

        public override void AddSafe(T item)
        {
            if (item.context == null)
                item.context = _account;
            base.AddSafe(item);
        }

        public void notify(string name)
        {
            notify(name, Array.Empty<object>());
        }

        public void notify(string name, object[] args)
        {
            foreach (T script in this)
                script.notify(name, args);
        }
    }
}
