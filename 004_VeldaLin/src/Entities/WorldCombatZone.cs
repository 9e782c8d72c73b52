/*
 * An area to fight in: the outer outline, less the inner ones (holes the account keeps out of).
 * Saved with the account's options as CustomCombatZone.
 */
using System.Collections.Generic;

namespace VeldaLin.Entities
{
    public class WorldCombatZone
    {
        public Polygon OuterZone { get; set; } = new Polygon();
        public List<Polygon> InnerZones { get; set; } = new List<Polygon>();

        /// <summary>True when no outline has a point.</summary>
        public bool IsEmpty()
        {
            if (OuterZone != null && OuterZone.Points.Count > 0)
                return false;
            foreach (Polygon zone in InnerZones)
            {
                if (zone.Points.Count > 0)
                    return false;
            }
            return true;
        }
    }
}
