/*
 * A skill of the account's combat list: a simple one (cast in turn) or an advanced one (cast on a
 * condition); isAdvanced tells which list of the combat page shows it.
 */
using System.Xml.Serialization;

namespace VeldaLin.Queues
{
    [XmlInclude(typeof(CombatSkillSimple))]
    [XmlInclude(typeof(CombatSkillAdv))]
    public class CombatSkill
    {
        public bool isAdvanced { get; set; }
    }
}
