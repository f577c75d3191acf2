/*
 * Holds the parsed activation request that CentralFunc.NewCentralizedActive builds from an ID, a
 * type and a time and then passes to Active.
 */
using System;

namespace Func.Model
{
    public class CentralModel
    {
        public class ActiveModel
        {
            /// <summary>
            /// 场景ID：Centralized主表ID
            /// </summary>
            public string ID { get; set; }
            /// <summary>
            /// 场景类型：s
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// 激活时间
            /// </summary>
            public DateTime Time { get; set; }
        }

    }
}
