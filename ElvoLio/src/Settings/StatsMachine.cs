/*
 * Accumulates a print count and a total print time, both starting at zero.
 */
using System;

namespace ElvoLio.Settings
{
    public class StatsMachine
    {
        public int NombreImpressions { get; set; } = 0;
        public TimeSpan TempsTotalImpression { get; set; } = TimeSpan.Zero;
    }
}
