/*
 * Holds one MetterRecord row: ElecTotal alongside E1–E3, indoor and public readings, all nullable
 * longs, with MerterNum and Time kept as text.
 */
namespace Sqlite.Models_New
{
    public partial class MetterRecord
    {
        public long? PortNum { get; set; }
        public long? SystemNum { get; set; }
        public string MerterNum { get; set; }
        public string Time { get; set; }
        public long? ElecTotal { get; set; }
        public long? ElecE1 { get; set; }
        public long? ElecE2 { get; set; }
        public long? ElecE3 { get; set; }
        public long? ElecIndoor { get; set; }
        public long? ElecPublic { get; set; }
    }
}
