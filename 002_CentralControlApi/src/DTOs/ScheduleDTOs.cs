/*
 * Mirrors the centralized-control models for timetables. A view model embeds ScheduleDetail
 * entities from MySql.Models. Save, activate, delete, detail-delete and device-binding requests
 * carry id arrays plus a Type string.
 */
using System;
using MySql.Models;

namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 时间表数据数据
    /// </summary>
    public class ScheduleDTOs
    {
        public class ScheduleViewModel
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Remark { get; set; }

            public string Status { get; set; }

            /// <summary>
            /// The entity array is embedded directly, so this view's shape follows ScheduleDetail's
            /// properties.
            /// </summary>
            public ScheduleDetail[] Details { get; set; }
        }

        public class ScheduleSaveModel
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Remark { get; set; }
        }

        public class ScheduleActiveModel
        {
            public string[] ScheduleIds { get; set; }

            public string Type { get; set; }
        }

        public class ScheduleDeleteModel
        {
            public string[] ScheduleIds { get; set; }

            public string Type { get; set; }
        }

        public class ScheduleDetailDeleteModel
        {
            public string[] DetailIds { get; set; }

            public string Type { get; set; }
        }

        /// <summary>
        /// One request binds many DevIDs to exactly one ScheduleID.
        /// </summary>
        public class ScheduleBindingModel
        {
            public string[] DevIDs { get; set; }

            public string ScheduleID { get; set; }

            public string Type { get; set; }
        }
    }
}
