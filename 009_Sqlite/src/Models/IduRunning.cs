/*
 * Holds one timestamped state snapshot as plain settable properties, keyed by port, system and
 * indoor numbers; nothing is validated or computed.
 */
using System;

namespace Sqlite.Models
{
    public class IduRunning
    {
        /// <summary>
        /// Does nothing, so numbers start at 0, flags at false, Time at DateTime.MinValue and
        /// MachId at null until assigned.
        /// </summary>
        public IduRunning()
        {

        }

        public int PortNum { get; set; }
        public int SystemNum { get; set; }
        public int IndoorNum { get; set; }
        public string MachId { get; set; }
        public DateTime Time { get; set; }
        public bool Power { get; set; }
        public int Mode { get; set; }
        public double SetTemp { get; set; }
        public double AmbTemp { get; set; }
        public double Fan { get; set; }
        public bool Heat { get; set; }
        public bool Pump { get; set; }
        public double Exv { get; set; }
        public int CommErr { get; set; }
        public int IduErr { get; set; }
    }
}
