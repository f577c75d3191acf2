/*
 * Holds one row of the IduRunning table: port, system and indoor numbers, the MachId string and a
 * text Time. Each state column is a nullable long, so a NULL in the database reads as null rather
 * than zero.
 */
namespace Sqlite.Models_New
{
    public partial class IduRunning
    {
        public long? PortNum { get; set; }
        public long? SystemNum { get; set; }
        public long? IndoorNum { get; set; }
        public string MachId { get; set; }
        public string Time { get; set; }
        public long? Power { get; set; }
        public long? Mode { get; set; }
        public long? SetTemp { get; set; }
        public long? AmbTemp { get; set; }
        public long? Fan { get; set; }
        public long? Heat { get; set; }
        public long? Pump { get; set; }
        public long? Exv { get; set; }
        public long? CommErr { get; set; }
        public long? IduErr { get; set; }
    }
}
