/*
 * Shapes GPRS-management data: a device row of id, code, name and status strings, and a change
 * request pairing the current code with a new one and a DateTime.
 */
using System;

namespace CentralControlApi.DTOs
{
    /// <summary>
    /// GPRS管理数据模型层
    /// </summary>
    public class GPRSDTOs
    {
        public class DeviceModel
        {
            public string ID { get; set; }

            public string Code { get; set; }

            public string Name { get; set; }

            public string Status { get; set; }
        }

        public class ChangeModel
        {
            public string CurrentCode { get; set; }

            public string NewCode { get; set; }

            public DateTime Time { get; set; }
        }
    }
}
