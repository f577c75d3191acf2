/*
 * Shapes electricity-price data: renaming or deleting a record by ID, and saving a list of hour
 * ranges that each carry a price value.
 */
namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 电价数据模型层
    /// </summary>
    public class ElectrovalenceDTOs
    {
        public class RenameModel
        {
            public string ID { get; set; }

            public string Name { get; set; }
        }

        public class SaveModel
        {
            public DetailModel[] Details { get; set; }
        }

        /// <summary>
        /// StHour and EtHour are plain ints, and this class makes no range or ordering check on
        /// them.
        /// </summary>
        public class DetailModel
        {
            public int StHour { get; set; }

            public int EtHour { get; set; }

            public double ElectValue { get; set; }
        }

        public class DeleteModel
        {
            public string ID { get; set; }
        }
    }
}
