/*
 * Something drawn on the map: a creature, a dropped item, a marker or a path, at a world position
 * and with the object id of what it stands for. The map control keeps them in the account's
 * MapObjectsList and calls Redraw and SetColor.
 */
namespace VeldaLin.Entities
{
    public abstract class MapObject
    {
        public Point3D Point3D { get; set; }
        public int objId { get; set; }

        public abstract void Redraw();
        public abstract void SetColor(object subject, object brush = null);
    }
}
