/*
 * Shapes user-management requests: login with Type, UStr and MStr, a password change by UID, a
 * full save of account settings, deletion by ID, and saving a per-user warning value.
 */
using System;

namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 用户管理数据模型层
    /// </summary>
    public class UserDTOs
    {
        public class LoginModel
        {
            public string Type { get; set; }

            public string UStr { get; set; }

            public string MStr { get; set; }
        }

        public class PWModel
        {
            public string Type { get; set; }

            public string UID { get; set; }

            public string MStr { get; set; }
        }

        /// <summary>
        /// WebLogin, PrePay and Charging are ints rather than bools, and Role is a uint, so it
        /// cannot hold a negative value.
        /// </summary>
        public class SaveModel
        {
            public string ID { get; set; }

            public string Code { get; set; }

            public uint Role { get; set; }

            public string MStr { get; set; }

            public string Name { get; set; }

            public string Contact { get; set; }

            public string Phone { get; set; }

            public string Allocation { get; set; }

            public int WebLogin { get; set; }

            public int PrePay { get; set; }

            public int Charging { get; set; }

            public string Remark { get; set; }

            public double Balance { get; set; }
        }

        public class DeleteModel
        {
            public string ID { get; set; }
        }

        /// <summary>
        /// Value is a double with no bounds enforced in this class.
        /// </summary>
        public class SaveWarnModel
        {
            public string ID { get; set; }

            public double Value { get; set; }
        }
    }
}
