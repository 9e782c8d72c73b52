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

        /// <summary>
        /// True when the outer zone is missing or has no point: the bounds of the outer zone
        /// place every zone, so without one there is nothing to place the inner ones in.
        /// </summary>
        public bool IsEmpty()
        {
            return OuterZone == null || OuterZone.Points.Count == 0;
        }
    }
}
