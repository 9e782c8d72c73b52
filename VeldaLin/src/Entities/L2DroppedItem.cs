/*
 * An item lying on the ground: its object id, count and position besides the item's own data.
 */
namespace VeldaLin.Entities
{
    public class L2DroppedItem : L2Item
    {
        public int objId { get; set; }
        public long Count { get; set; }
        public Point3D Point3D { get; set; }
    }
}
