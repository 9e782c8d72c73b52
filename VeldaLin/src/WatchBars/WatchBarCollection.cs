/*
 * The account's toolbar bars in their order (Option.WatchBarsList), safe for the threads that read
 * them as SafeList is. MoveSafe takes the index to insert at as counted before the bar is taken out
 * (as a drop between two bars gives it) and is false when the bar is not listed, the index is out
 * of range or the bar would stay where it is. Snapshot is a copy to search without the lock.
 */
using System.Collections.Generic;

namespace VeldaLin.WatchBars
{
    public class WatchBarCollection<T> : SafeList<T> where T : WatchBar
    {
        public bool RemoveSafe(T item)
        {
            lock (_lock)
                return _items.Remove(item);
        }

        public bool Contains(T item)
        {
            lock (_lock)
                return _items.Contains(item);
        }

        public IEnumerable<T> Snapshot()
        {
            lock (_lock)
                return _items.ToArray();
        }

        public bool MoveSafe(T item, int insertionIndex)
        {
            lock (_lock)
            {
                int index = _items.IndexOf(item);
                if (index < 0 || insertionIndex < 0 || insertionIndex > _items.Count)
                    return false;
                if (insertionIndex > index)
                    insertionIndex--;
                if (insertionIndex == index)
                    return false;
                _items.RemoveAt(index);
                _items.Insert(insertionIndex, item);
                return true;
            }
        }
    }
}
