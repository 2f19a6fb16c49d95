/*
 * Immutable snapshot of a port scan's progress, with a percentage derived from the counts.
 */
using System;

namespace MineLia.Models.Network
{
    public sealed class PortScanProgress
    {
        public PortScanProgress(int scanned, int total, int openFound)
        {
            Scanned = scanned;
            Total = total;
            OpenFound = openFound;
        }

        public int Scanned { get; }

        public int Total { get; }

        public int OpenFound { get; }

        /// <summary>
        /// Multiplies as long to avoid int overflow, then clamps to 0 to 100. E.g. 37 of 200 gives
        /// 3700 / 200 = 18, and a zero Total yields 0 instead of dividing by zero.
        /// </summary>
        public int Percent => Total > 0
            ? Math.Clamp((int)(Scanned * 100L / Total), 0, 100)
            : 0;
    }
}
