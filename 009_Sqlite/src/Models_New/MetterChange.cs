/*
 * Holds one MetterChange row for a port, system and text Time. It pairs a before and an after
 * meter number, reading and scale; readings are nullable longs, the rest strings.
 */
namespace Sqlite.Models_New
{
    /// <summary>
    /// 电表更换Model
    /// </summary>
    public partial class MetterChange
    {
        public long? PortNum { get; set; }
        public long? SystemNum { get; set; }
        public string Time { get; set; }
        public string BeforMeterNum { get; set; }
        public long? BeforMeterElec { get; set; }
        public string BeforMeterScale { get; set; }
        public string AfterMeterNum { get; set; }
        public long? AfterMeterElec { get; set; }
        public string AfterMeterScale { get; set; }
    }
}
