/*
 * Reads per-gateway SQLite billing files, one per month, and maps their rows to model objects
 * filtered by port, system and time range. OpenMonths lazily yields a read-only context for each
 * month, from st's month up to et, whose file exists. Each caller disposes that context after
 * reading its rows. Time text is parsed with the invariant culture; text that can't be parsed
 * becomes DateTime.MinValue, so such a row falls before any later st and is left out.
 */
using Microsoft.EntityFrameworkCore;
using Sqlite.Models_New;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Sqlite
{
    /// <summary>
    /// Reads the gateways' monthly billing record files: &lt;folder&gt;/&lt;imei&gt;/BILLINGRECORD_&lt;yyyy.MM&gt;.DB.
    /// The folder is the setting CENTRAL_BILLING_DB (environment), by default "db" under the program's
    /// base directory.
    /// </summary>
    public class SqliteHelper
    {
        /// <summary>
        /// Read on every access; an empty value means the default folder.
        /// </summary>
        public static string RecordFolder =>
            Environment.GetEnvironmentVariable("CENTRAL_BILLING_DB") is string s && s.Length > 0 ? s : Path.Combine(AppContext.BaseDirectory, "db");

        /// <summary>
        /// Returns the rows whose parsed StartTime lies in [st, et), month by month in file order;
        /// rs is matched against PortNum and sys against SystemNum.
        /// </summary>
        public static List<Models.IduElec> GetIduElecList(DateTime st, DateTime et, string imei, int rs, int sys)
        {
            List<Models.IduElec> list = new List<Models.IduElec>();
            foreach (BILLINGRECORD_2022022Context db in OpenMonths(st, et, imei))
            {
                // Disposes each month's context before the iterator opens the next one.
                using (db)
                {
                    // Port and system are filtered in the query, but time only after ToList,
                    // because the times are text that has to be parsed first.
                    foreach (IduElec row in db.IduElecs.Where(x => x.PortNum == rs && x.SystemNum == sys).ToList())
                    {
                        // EndTime isn't checked, so a row that starts before et is kept even if it
                        // ends after et.
                        DateTime start = ParseTime(row.StartTime);
                        if (start >= st && start < et)
                        {
                            // Null numeric columns become 0.
                            list.Add(new Models.IduElec()
                            {
                                PortNum = (int)(row.PortNum ?? 0),
                                SystemNum = (int)(row.SystemNum ?? 0),
                                IndoorNum = (int)(row.IndoorNum ?? 0),
                                MachId = row.MachId,
                                IduCap = row.IduCap ?? 0,
                                StartTime = start,
                                EndTime = ParseTime(row.EndTime),
                                SelfElec = row.SelfElec ?? 0,
                                RunningElec = row.RunningElec ?? 0,
                                StandbyElec = row.StandbyElec ?? 0,
                                ErrElec = row.ErrElec ?? 0
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The IduRunning samples of one indoor unit (IndoorNum counts from 0) whose Time lies in [st, et).
        /// </summary>
        public static List<Models.IduRunning> GetIduRunningList(DateTime st, DateTime et, string imei, int rs, int sys, int idu)
        {
            List<Models.IduRunning> list = new List<Models.IduRunning>();
            foreach (BILLINGRECORD_2022022Context db in OpenMonths(st, et, imei))
            {
                using (db)
                {
                    foreach (IduRunning row in db.IduRunnings.Where(x => x.PortNum == rs && x.SystemNum == sys && x.IndoorNum == idu).ToList())
                    {
                        DateTime time = ParseTime(row.Time);
                        if (time >= st && time < et)
                        {
                            // Port, system and indoor numbers come from the arguments, which the
                            // filter makes equal to the row's values; non-zero numeric flags
                            // become true.
                            list.Add(new Models.IduRunning()
                            {
                                PortNum = rs,
                                SystemNum = sys,
                                IndoorNum = idu,
                                MachId = row.MachId,
                                Time = time,
                                Power = (row.Power ?? 0) != 0,
                                Mode = (int)(row.Mode ?? 0),
                                SetTemp = row.SetTemp ?? 0,
                                AmbTemp = row.AmbTemp ?? 0,
                                Fan = row.Fan ?? 0,
                                Heat = (row.Heat ?? 0) != 0,
                                Pump = (row.Pump ?? 0) != 0,
                                Exv = row.Exv ?? 0,
                                CommErr = (int)(row.CommErr ?? 0),
                                IduErr = (int)(row.IduErr ?? 0)
                            });
                        }
                    }
                }
            }
            // Rows from several months are sorted by time here; GetIduElecList leaves its rows in
            // the order read.
            return list.OrderBy(x => x.Time).ToList();
        }

        private static IEnumerable<BILLINGRECORD_2022022Context> OpenMonths(DateTime st, DateTime et, string imei)
        {
            // Starts on the first of st's month so a range that begins mid-month still opens that
            // month's file. For example, st 2024-04-02 and et 2024-05-02 open 2024.04 and 2024.05,
            // but et 2024-05-01 opens only 2024.04.
            for (DateTime month = new DateTime(st.Year, st.Month, 1); month < et; month = month.AddMonths(1))
            {
                // A null IMEI becomes an empty path segment, which Path.Combine skips, so the file
                // is looked for directly in the record folder.
                string file = Path.Combine(RecordFolder, imei ?? "", "BILLINGRECORD_" + month.ToString("yyyy.MM") + ".DB");
                if (File.Exists(file))
                {
                    // Read-only mode means nothing is written, and with pooling off the file
                    // handle is released when the context is disposed.
                    yield return new BILLINGRECORD_2022022Context(new DbContextOptionsBuilder<BILLINGRECORD_2022022Context>()
                        .UseSqlite("Data Source=" + file + ";Mode=ReadOnly;Pooling=False").Options);
                }
            }
        }

        private static DateTime ParseTime(string text)
        {
            DateTime time;
            // The invariant culture keeps parsing independent of the machine's regional settings.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ? time : DateTime.MinValue;
        }
    }
}
