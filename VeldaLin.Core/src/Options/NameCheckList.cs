/*
 * Character names with their check boxes; AddName adds a name, unchecked, unless it is listed. A
 * list that shows it (the resurrect drop-down) is told of every add and removal.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace VeldaLin.Options
{
    public class NameCheckList : ObservableCollection<NameCheck>
    {
        public void AddName(string name)
        {
            if (!this.Any(check => string.Equals(check.Name, name, StringComparison.OrdinalIgnoreCase)))
                Add(new NameCheck { Name = name });
        }
    }
}
