/*
 * Holds one timestamped meter reading keyed by port, system and meter numbers; the total and the
 * other values are stored independently, and no sum links them.
 */
using System;

namespace Sqlite.Models
{
    public class MetterRecord
    {
        public MetterRecord()
        {
        }

        public int PortNum { get; set; }
        public int SystemNum { get; set; }
        public int MeterNum { get; set; }
        public DateTime Time { get; set; }
        public double ElecTotal { get; set; }
        public double ElecE1 { get; set; }
        public double ElecE2 { get; set; }
        public double ElecE3 { get; set; }
        public double ElecIndoor { get; set; }
        public double ElecPublic { get; set; }

    }
}
