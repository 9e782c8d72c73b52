/*
 * A creature of the game world (a character, an NPC or a monster): its object id, title and
 * position besides its id and name.
 */
namespace VeldaLin.Entities
{
    public class L2Creature : L2Entity
    {
        public int objId { get; set; }
        public string Title { get; set; }
        public Point3D Point3D { get; set; }
    }
}
