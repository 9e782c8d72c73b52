/*
 * Builds a map marker for a dropped item with its position and id. Its tooltip is the name
 * followed by the count in parentheses, and drawing does nothing.
 */
using System;
using System.Linq;

namespace VeldaLin.Entities
{
    public class MapObjectItem : MapObject
    {
        public MapObjectItem(L2DroppedItem item)
        {
            Point3D = item.Point3D;
            objId = item.objId;
            ToolTipText = string.Format("{0} ({1})", item.Name, item.Count);
        }

        public string ToolTipText { get; private set; }

        public override void Redraw() { }
        public override void SetColor(object subject, object brush = null) { }
    }
}
