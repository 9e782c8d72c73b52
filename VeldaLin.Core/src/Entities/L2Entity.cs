/*
 * Anything of the game world a list can hold by id and name: a skill, an item, a character. Saved
 * options can hold a skill or an item where an entity is expected (the auto-summon choice), so
 * XmlSerializer is told of both.
 */
using System.Xml.Serialization;

namespace VeldaLin.Entities
{
    [XmlInclude(typeof(L2Skill))]
    [XmlInclude(typeof(L2Item))]
    public class L2Entity
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
