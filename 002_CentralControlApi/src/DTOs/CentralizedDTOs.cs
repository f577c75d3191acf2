/*
 * Plain property-bag classes nested in CentralizedDTOs carry centralized-control records. The view
 * model embeds CentralizedDetail entities from MySql.Models directly. The save, activate, delete,
 * detail-delete and binding models carry only ids, names, remarks and a Type string.
 */
using MySql.Models;
using System;

namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 集控数据模型层
    /// </summary>
    public class CentralizedDTOs
    {
        /// <summary>
        /// Details holds the entity array as is, so this view's shape follows CentralizedDetail's
        /// properties rather than a separate DTO.
        /// </summary>
        public class CentralizedViewModel
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Remark { get; set; }

            public string Status { get; set; }

            public CentralizedDetail[] Details { get; set; }
        }

        public class CentralizedSaveModel
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Remark { get; set; }
        }

        public class CentralizedActiveModel
        {
            public string[] CentralizedIds { get; set; }

            public string Type { get; set; }
        }

        public class CentralizedDeleteModel
        {
            public string[] CentralizedIds { get; set; }

            public string Type { get; set; }
        }

        public class CentralizedDetailDeleteModel
        {
            public string[] DetailIds { get; set; }

            public string Type { get; set; }
        }

        /// <summary>
        /// One request binds many DevIDs to a single CentralizedID.
        /// </summary>
        public class CentralizedBindingModel
        {
            public string[] DevIDs { get; set; }

            public string CentralizedID { get; set; }

            public string Type { get; set; }
        }
    }
}
