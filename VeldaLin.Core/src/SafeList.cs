/*
 * A list that the packet threads fill and the interface reads at the same time. Every member takes
 * _lock (public, so a reader can hold it across several calls), and enumeration walks a copy.
 * Changed is raised only through OnChanged, by the code that finished a batch of changes. Add is
 * AddSafe under the name XmlSerializer looks for, so a saved list reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VeldaLin
{
    public class SafeList<T> : IEnumerable<T>
    {
        public readonly object _lock = new object();
        protected readonly List<T> _items = new List<T>();

        public event EventHandler Changed;

        public int Count
        {
            get { lock (_lock) return _items.Count; }
        }

        public virtual void AddSafe(T item)
        {
            lock (_lock)
                _items.Add(item);
        }

        public void Add(T item)
        {
            AddSafe(item);
        }

        /// <summary>Puts the items in place of the list's contents at once.</summary>
        public void ReplaceSafe(IEnumerable<T> items)
        {
            lock (_lock)
            {
                _items.Clear();
                _items.AddRange(items);
            }
        }

        public void ClearSafe()
        {
            lock (_lock)
                _items.Clear();
        }

        public void OnChanged(EventArgs e)
        {
            Changed?.Invoke(this, e);
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] copy;
            lock (_lock)
                copy = _items.ToArray();
            return ((IEnumerable<T>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
