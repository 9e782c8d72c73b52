/*
 * A map object with no data of its own; drawing and coloring do nothing.
 */
namespace VeldaLin.Entities
{
    public class MapObjectMarker : MapObject
    {
        override public void Redraw()
        {

        }

        override public void SetColor(object subject, object brush = null)
        {

        }
    }
}
