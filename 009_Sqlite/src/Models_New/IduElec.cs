/*
 * Holds one row of the IduElec table. Every numeric column is a nullable long, so a NULL reads as
 * null rather than zero, and start and end times stay as unparsed text.
 */
namespace Sqlite.Models_New
{
    public partial class IduElec
    {
        public long? PortNum { get; set; }
        public long? SystemNum { get; set; }
        public long? IndoorNum { get; set; }
        public string MachId { get; set; }
        public long? IduCap { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public long? RunningElec { get; set; }
        public long? StandbyElec { get; set; }
        public long? ErrElec { get; set; }
        public long? SelfElec { get; set; }
    }
}
