/*
 * Anything of the game world a list can hold by id and name: a skill, an item, a character.
 */
namespace VeldaLin.Entities
{
    public class L2Entity
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
