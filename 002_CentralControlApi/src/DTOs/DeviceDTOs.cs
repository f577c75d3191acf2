/*
 * Nested classes shape device-management data: allocating device ids to a user and renaming one
 * device. DataModel holds integer fields plus an err string, and SwitchModel holds only a DateTime
 * and a bool.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 设备管理数据模型层
    /// </summary>
    public class DeviceDTOs
    {
        public class AllocateModel
        {
            public string Type { get; set; }

            public string UserID { get; set; }

            public string[] DevIDs { get; set; }
        }

        public class RenameModel
        {
            public string ID { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// The lowercase property names are used as they stand, and renaming them changes the names
        /// that any binder or serializer sees.
        /// </summary>
        public class DataModel
        {
            public DateTime t { get; set; }

            public bool sw { get; set; }

            public int mode { get; set; }

            public int wind { get; set; }

            public int amb { get; set; }

            public int set { get; set; }

            public string err { get; set; }
        }

        public class SwitchModel
        {
            public DateTime t { get; set; }

            public bool sw { get; set; }
        }
    }
}
