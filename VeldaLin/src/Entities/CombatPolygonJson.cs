/*
 * Checks of a combat zone before it is saved: Validate throws ArgumentException unless the outer
 * outline and every inner one have at least three corners, each with finite coordinates.
 */
using System;

namespace VeldaLin.Entities
{
    public static class CombatPolygonJson
    {
        public static void Validate(WorldCombatZone zone)
        {
            if (zone == null)
                throw new ArgumentNullException(nameof(zone));
            ValidatePolygon(zone.OuterZone, "outer zone");
            for (int i = 0; i < zone.InnerZones.Count; i++)
                ValidatePolygon(zone.InnerZones[i], "inner zone " + i);
        }

        private static void ValidatePolygon(Polygon polygon, string what)
        {
            if (polygon?.Points == null || polygon.Points.Count < 3)
                throw new ArgumentException("The " + what + " needs at least three points.");
            foreach (Point2D point in polygon.Points)
            {
                if (point == null || !double.IsFinite(point.X) || !double.IsFinite(point.Y))
                    throw new ArgumentException("The " + what + " has a point without finite coordinates.");
            }
        }
    }
}
