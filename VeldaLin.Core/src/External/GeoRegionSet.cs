/*
 * The geodata regions one request needs at once.
 */
using System.Collections.Generic;

namespace VeldaLin.External
{
    public sealed class GeoRegionSet
    {
        public GeoRegionSet(IEnumerable<GeoRegionId> regions)
        {
            Regions = regions;
        }

        public IEnumerable<GeoRegionId> Regions { get; }
    }
}
