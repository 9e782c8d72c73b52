/*
 * The resurrect targets of an account (OptionModel.resurrectListItem): the names to choose from,
 * each with the Guid of its task, and the names whose task runs. TryToLaunch starts the task of a
 * name (giving it a Guid if it has none), TryToStop ends it; each says whether anything changed.
 * The resurrecting itself belongs to the combat code, which is not here.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using VeldaLin.Options;

namespace VeldaLin.Queues
{
    public class PartyLauncher
    {
        private readonly HashSet<string> _launched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public NameCheckList NameList { get; set; } = new NameCheckList();

        [XmlIgnore]
        public Dictionary<string, Guid> Guids { get; } = new Dictionary<string, Guid>();

        public bool TryToLaunch(string name)
        {
            lock (_launched)
            {
                if (string.IsNullOrEmpty(name) || !_launched.Add(name))
                    return false;
                if (!Guids.ContainsKey(name))
                    Guids.Add(name, Guid.NewGuid());
                return true;
            }
        }

        public bool TryToStop(string name)
        {
            lock (_launched)
                return name != null && _launched.Remove(name);
        }
    }
}
