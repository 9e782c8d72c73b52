/*
 * Builds a map marker for a creature. It copies the position, using the origin when the position
 * is null, and the id, and puts the title above the name when the creature has a title. Drawing
 * and coloring do nothing.
 */
using System;

namespace VeldaLin.Entities
{
    public class MapObjectCrt : MapObject
    {
        public MapObjectCrt(L2Creature crt)
        {
            if (crt == null) throw new ArgumentNullException(nameof(crt));
            Point3D = crt.Point3D ?? new Point3D();
            objId = crt.objId;
            var title = crt.Title ?? string.Empty;
            var name = crt.Name ?? string.Empty;
            ToolTipText = title.Length > 0 ? title + Environment.NewLine + name : name;
        }

        public string ToolTipText { get; private set; }

        public override void Redraw() { }
        public override void SetColor(object subject, object brush = null) { }
    }
}
