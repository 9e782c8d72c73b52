/*
 * Character names with their check boxes; AddName adds a name, unchecked, unless it is listed.
 */
using System;
using System.Collections.Generic;

namespace VeldaLin.Options
{
    public class NameCheckList : List<NameCheck>
    {
        public void AddName(string name)
        {
            if (!Exists(check => string.Equals(check.Name, name, StringComparison.OrdinalIgnoreCase)))
                Add(new NameCheck { Name = name });
        }
    }
}
