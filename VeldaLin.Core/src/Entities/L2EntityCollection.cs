/*
 * A thread-safe list of game entities (SafeList) that can also be searched by name, ignoring case
 * as character names do in the game, or by id.
 */
using System;

namespace VeldaLin.Entities
{
    public class L2EntityCollection<T> : SafeList<T> where T : L2Entity
    {
        public bool ContainsName(string name)
        {
            foreach (T entity in this)
            {
                if (string.Equals(entity.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>The first entity with that id, or null.</summary>
        public T GetItemByID(int id)
        {
            foreach (T entity in this)
            {
                if (entity.Id == id)
                    return entity;
            }
            return null;
        }
    }
}
