/*
 * Holds ThreadSendParty tasks by name and ties their lifetime to membership. Add starts a task
 * that is not yet running when the name is new, Remove stops and drops it, and Clear stops every
 * running task before emptying. Only these take the private lock; the other inherited Dictionary
 * members do not.
 */
using VeldaLin.Core.Threads;
using System.Collections.Generic;

namespace VeldaLin
{
    public class TasksSendPartyDictionary : Dictionary<string, ThreadSendParty>, ITasksSendPartyDictionary
    {
        private readonly object _lock = new object();
        void ITasksSendPartyDictionary.Add(string name, object thread)
        {
            // Overload resolution picks the locking Add declared below; an argument that is not a
            // ThreadSendParty throws InvalidCastException.
            Add(name, (ThreadSendParty)thread);
        }

        /// <summary>
        /// Stops the task before removing it; unknown names are ignored.
        /// </summary>
        public void Remove(string name)
        {
            lock (_lock)
            {
                if (ContainsKey(name))
                {
                    this[name].StopThread();
                    base.Remove(name);
                }
            }
        }

        /// <summary>
        /// Being declared new, this runs only through a TasksSendPartyDictionary reference; through
        /// a Dictionary reference the base Clear empties the map without stopping tasks.
        /// </summary>
        public new void Clear()
        {
            lock (_lock)
            {
                foreach (var t in this)
                {
                    if (t.Value.IsThreadRunning())
                        t.Value.StopThread();
                }
                base.Clear();
            }
        }

        public void Add(string name, ThreadSendParty thread)
        {
            lock (_lock)
            {
                // A duplicate name is ignored, so the new task is neither stored nor started and
                // no exception is thrown.
                if (!ContainsKey(name))
                {
                    base.Add(name, thread);
                    if (!thread.IsThreadRunning())
                        thread.StartThread();
                }
            }    
        }
    }
}
