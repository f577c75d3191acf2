/*
 * Shapes public-management data: a device listing row of ID, Sys, Code and Type strings, and an
 * edit request applying one SysCode and Type to several IDs.
 */
using System;

namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 公共管理数据模型层
    /// </summary>
    public class PublicDTOs
    {
        public class PublicDevsModel
        {
            public string ID { get; set; }

            public string Sys { get; set; }

            public string Code { get; set; }

            public string Type { get; set; }
        }

        public class PublicEditModel
        {
            public string SysCode { get; set; }

            public string Type { get; set; }

            public string[] IDs { get; set; }
        }
    }
}
