/*
 * A flat record that holds one device's identifiers, status and linked system, port and network
 * fields as plain settable properties, with no logic.
 */
namespace MySql.Models_New
{
    public partial class Alldeviceview
    {
        public string DevId { get; set; }
        public string DevName { get; set; }
        public int DevNum { get; set; }
        public string DevCode { get; set; }
        public string DevStatus { get; set; }
        /// <summary>
        /// Nullable, unlike DevNum, so a device can have no system or port number.
        /// </summary>
        public int? SysNum { get; set; }
        public string SysName { get; set; }
        public int? PortNum { get; set; }
        public string PortName { get; set; }
        public string Gprs { get; set; }
        public string Name { get; set; }
        public string Imei { get; set; }
    }
}
