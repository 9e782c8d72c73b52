/*
 * An item the bot uses by itself (a potion, for one), on whom AutoItemType says. IsRunning is set
 * while its use cycle runs; the automation that uses items sets it, and a stop clears it.
 */
using System.Xml.Serialization;
using VeldaLin.Enums;

namespace VeldaLin.Queues
{
    [XmlInclude(typeof(PartyItemHeal))]
    public class AutoItem
    {
        public AutoItemTypes AutoItemType { get; set; }
        [XmlIgnore]
        public bool IsRunning { get; set; }
    }
}
