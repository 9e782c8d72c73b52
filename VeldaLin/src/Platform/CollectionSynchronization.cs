/*
 * The UI-independent hook through which code that changes a collection from other threads asks
 * for the views bound to it to take the collection's lock. The program registers the UI's way of
 * doing so at start (WpfCollectionSynchronization.Configure); before that a request does nothing.
 */
using System;
using System.Collections;

namespace VeldaLin.Platform
{
    public static class CollectionSynchronization
    {
        private static Action<IEnumerable, object> _enableFor;
        private static Action<IEnumerable> _disableFor;

        public static void Configure(Action<IEnumerable, object> enableFor, Action<IEnumerable> disableFor)
        {
            _enableFor = enableFor;
            _disableFor = disableFor;
        }

        /// <summary>Bound views of the collection lock gate while they read it.</summary>
        public static void EnableFor(IEnumerable collection, object gate)
        {
            _enableFor?.Invoke(collection, gate);
        }

        public static void DisableFor(IEnumerable collection)
        {
            _disableFor?.Invoke(collection);
        }
    }
}
