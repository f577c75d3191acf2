/*
 * Holds one UnallocatedElec row: a meter number with start and end readings, each time stored as
 * text.
 */
namespace Sqlite.Models_New
{
    /// <summary>
    /// 未分摊电量
    /// </summary>
    public partial class UnallocatedElec
    {
        public long? MeterNum { get; set; }
        public string StartTime { get; set; }
        public long? StartElec { get; set; }
        public string EndTime { get; set; }
        public long? EndElec { get; set; }
    }
}
