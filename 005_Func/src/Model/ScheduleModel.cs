/*
 * Carries one schedule detail from ScheduleFunc to CronFunc and names the three schedule type
 * codes.
 */
using System;

namespace Func.Model
{
    public class ScheduleModel
    {
        public class ScheduleForCronModel
        {
            /// <summary>
            /// A null week mask, start or duration becomes 0. A zero mask enables no weekday, so
            /// the resulting cron never fires.
            /// </summary>
            public ScheduleForCronModel(string cid, int? w, int? s, int? d, string t)
            {
                this.CronID = cid;
                this.Weeks = w.HasValue ? w.Value : 0;
                this.Seconds = s.HasValue ? s.Value : 0;
                this.Duration = d.HasValue ? d.Value : 0;
                this.Type = t;
            }
            public string CronID { get; set; }
            public string Type { get; set; }
            public int Weeks { get; set; }
            public int Seconds { get; set; }
            public int Duration { get; set; }
        }
        public static class ScheduleTypeConst
        {
            /// <summary>
            /// In CronTask, ZONE adds a "ZoneEnd" line, CONTINUATION adds per-minute lines, and
            /// EDGE gets only the start line.
            /// </summary>
            public const string ZONE = "0";
            public const string EDGE = "1";
            public const string CONTINUATION = "2";
        }
    }
}
