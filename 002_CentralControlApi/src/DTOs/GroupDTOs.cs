/*
 * Nested classes shape requests for the group tree. They cover creating a group under a ParentID,
 * renaming one, deleting several GroupIDs, binding devices to a group, setting a device's position
 * in a group, and uploading a group image as Base64 text.
 */
namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 楼盘组织数据模型层
    /// </summary>
    public class GroupDTOs
    {
        public class RenameModel
        {
            public string GroupID { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// Position is a free-form string tied to one DevID within one GroupID.
        /// </summary>
        public class PositionModel
        {
            public string GroupID { get; set; }

            public string DevID { get; set; }

            public string Position { get; set; }
        }

        public class BindingModel
        {
            public string GroupID { get; set; }

            public string[] DevIDs { get; set; }
        }

        public class DeleteModel
        {
            public string[] GroupIDs { get; set; }
        }

        public class SaveModel
        {
            public string ParentID { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// A device row as listed under a group, spelled with GroupId and Id rather than the
        /// GroupID used by the request models.
        /// </summary>
        public class GroupDeviceModel
        {
            public string GroupId { get; set; }

            public string Id { get; set; }

            public string DevName { get; set; }

            public string DevCode { get; set; }

            public string Position { get; set; }
        }

        /// <summary>
        /// The image arrives as Base64 text, and this class does no decoding or size check.
        /// </summary>
        public class GroupImgSaveModel
        {
            public string GroupId { get; set; }

            public string Base64String { get; set; }
        }
    }
}
