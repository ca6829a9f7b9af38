/*
 * Holds a latitude and longitude as decimals, set only within this assembly.
 */
using System;
using TalmeVio.View;

namespace TalmeVio.View
{
    internal class MapPoint
    {
        public Decimal Latitude { get; internal set; }
        public Decimal Longitude { get; internal set; }
    }
}
