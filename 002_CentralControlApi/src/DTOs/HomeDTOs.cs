/*
 * Holds the home-page usage statistics: monthly consumption keyed by Year and Month, and daily
 * consumption carrying both a full Date and a Day number, each with a double Value.
 */
using System;

namespace CentralControlApi.DTOs
{
    public class HomeDTOs
    {
        /// <summary>
        /// 月用电量数据模型
        /// </summary>
        public class MonthlyElectModel
        {
            public int ID { get; set; }

            public int Year { get; set; }

            public int Month { get; set; }

            public double Value { get; set; }
        }

        /// <summary>
        /// 日用电量数据模型
        /// </summary>
        public class DailyElectModel
        {
            public int ID { get; set; }

            public DateTime Date { get; set; }

            public int Day { get; set; }

            public double Value { get; set; }
        }
    }
}
