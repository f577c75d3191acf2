/*
 * Runs weekly and one-shot timers on two background threads and, for scheduled ones, raises an
 * event when they fire. Each CronTask holds CronLine flag arrays for second, minute, hour, day,
 * month and weekday. Tasks live in _cronList under _cronLock and are added, replaced or removed
 * through SetNewCron, SetScheduleCron and RemoveScheduleCron. The process thread compares every
 * active task's lines against the current UTC time about every half second and queues a
 * CronExecute for each match; the execute thread drains that queue and raises ScheduleTimesUp for
 * schedule tasks. ScheduleFunc rebuilds from the database, every few seconds, the commands for
 * each cron ID, publishes them over MQTT when a cron fires, and reports new and cancelled cron
 * tasks through its own events.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using MQTT;
using MySql;
using LogSaver;
namespace Func
{
    public class CronFunc
    {
        #region  单例实现
        private static readonly object _createLockObj = new object();
        private static CronFunc _instance;
        public static CronFunc GetInstance()
        {
            if (_instance == null)
                lock (_createLockObj)
                    if (_instance == null)
                        _instance = new CronFunc();
            return _instance;
        }
        #endregion

        /// <summary>
        /// Guards every read and write of _cronList. The two threads hand work over through the
        /// lock-free _executeQueue, so the execute thread never takes this lock.
        /// </summary>
        static object _cronLock = new object();
        CancellationTokenSource s_cronCancel;
        List<CronTask> _cronList = new List<CronTask>();
        ConcurrentQueue<CronExecute> _executeQueue = new ConcurrentQueue<CronExecute>();
        public CronFunc()
        {

        }

        /// <summary>
        /// Matching works at one-second resolution while this loop runs about twice a second, so a
        /// line usually matches on two consecutive passes. Clearing actived after the first match
        /// keeps the task from being queued twice.
        /// </summary>
        private void _cron_process(CancellationToken token)
        {
            bool running = true;
            while (running)
            {
                try
                {
                    // ThrowIfCancellationRequested is used only as a test: its exception just
                    // clears running, and the loop still sleeps once before exiting.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    running = false;
                }

                if (running)
                {
                    lock (_cronLock)
                    {
                        if (_cronList.Count > 0)
                        {
                            // Walking backwards keeps the indices of entries not yet visited valid
                            // when an entry is removed inside this loop.
                            for (int t = _cronList.Count - 1; t >= 0; t--)
                            {
                                if (_cronList[t].actived)
                                {
                                    CronTask task = _cronList[t];
                                    foreach (CronLine cl in task.cronLines)
                                    {
                                        if (GetWakeUpTimePoint(cl))
                                        {
                                            _executeQueue.Enqueue(new CronExecute
                                            {
                                                ID = task.id,
                                                Type = task.type,
                                                Content = cl.cronType
                                            });
                                            // Once any line fires, the whole task goes inactive,
                                            // so none of its lines can fire again until
                                            // SetScheduleCron replaces it with a fresh active
                                            // task. The remaining lines are still checked in this
                                            // same pass.
                                            task.actived = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Inactive one-shot tasks from SetNewCron are dropped here.
                                    // Inactive schedule tasks stay listed until RemoveScheduleCron
                                    // or SetScheduleCron takes them out.
                                    if (!_cronList[t].type.Equals("schedule"))
                                    {
                                        _cronList.Remove(_cronList[t]);
                                    }
                                }
                            }
                        }
                    }
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Drains every queued entry on each pass. Only entries of type "schedule" raise
        /// ScheduleTimesUp, passing the task ID and the matched line's cronType such as "Normal" or
        /// "ZoneEnd"; entries of any other type are dequeued without action. A handler exception is
        /// written to the console and the drain goes on.
        /// </summary>
        private void _cron_execute(CancellationToken token)
        {
            bool running = true;
            while (running)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    running = false;
                }

                if (running)
                {
                    if (_executeQueue.IsEmpty)
                    {
                        // When idle, this sleep plus the one at the end of the loop gives a poll
                        // interval of about one second.
                        Thread.Sleep(500);
                    }
                    else
                    {
                        while (_executeQueue.TryDequeue(out var ce))
                        {
                            try
                            {
                                if (ce.Type == "schedule")
                                {
                                    ScheduleTimesUp(this, new Tuple<string, string>(ce.ID, ce.Content));
                                }
                            }
                            catch (Exception e) { Console.WriteLine("Cron Execute Error:" + e.Message); }
                        }
                    }
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// True only when every field of the current UTC time has its flag set in the line, so line
        /// times must be built in UTC as well. Example: a weekly line for 08:30:00 with weekday
        /// bits 1 and 3 matches during any UTC second 08:30:00 on a Monday or Wednesday, in any
        /// month and on any day of month.
        /// </summary>
        bool GetWakeUpTimePoint(CronLine pline)
        {
            DateTime now = DateTime.UtcNow;
            int c_s = now.Second;
            int c_min = now.Minute;
            int c_hr = now.Hour;
            // Day runs 1 to 31 and Month 1 to 12, which is why those arrays have 32 and 13 slots,
            // with index 0 never matched.
            int c_day = now.Day;
            int c_mon = now.Month;
            int c_dow = (int)now.DayOfWeek;
            if (
                pline.cl_Secs[c_s]
                && pline.cl_Mins[c_min]
                && pline.cl_Hrs[c_hr]
                && pline.cl_Days[c_day]
                && pline.cl_Mons[c_mon]
                && pline.cl_Dow[c_dow]
                )
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Raised on the execute thread. Item1 is the cron task ID and Item2 the cronType of the
        /// line that matched.
        /// </summary>
        public event EventHandler<Tuple<string, string>> ScheduleTimesUp;
        /// <summary>
        /// Adds a one-shot task firing min minutes from now in UTC. An existing task with the same
        /// id is not replaced, so two entries can share an id.
        /// </summary>
        public void SetNewCron(string type, string id, int min)
        {
            lock (_cronLock)
            {
                _cronList.Add(new CronTask(id, type, min));
            }
        }
        /// <summary>
        /// Replacing by CronID keeps one task per ID and re-arms it: the new task starts active
        /// even if the old one had already fired. Only the first task with that ID is removed.
        /// </summary>
        public void SetScheduleCron(Model.ScheduleModel.ScheduleForCronModel task)
        {
            lock (_cronLock)
            {
                CronTask ctask = _cronList.Where(x => x.id.Equals(task.CronID)).FirstOrDefault();
                if (ctask != null)
                {
                    _cronList.Remove(ctask);
                }
                _cronList.Add(new CronTask(task.CronID, task.Weeks, task.Seconds, task.Duration, task.Type));
                Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] CronFunc New Task: {task.CronID}");
            }
        }
        /// <summary>
        /// Removes the first task with this id. An unknown id does nothing.
        /// </summary>
        public void RemoveScheduleCron(string id)
        {
            lock (_cronLock)
            {
                CronTask ctask = _cronList.Where(x => x.id.Equals(id)).FirstOrDefault();
                if (ctask != null)
                {
                    _cronList.Remove(ctask);
                }
            }
        }
        /// <summary>
        /// Both threads are background threads, so they do not keep the process alive. Both watch
        /// the token of the same cancellation source.
        /// </summary>
        public bool Start()
        {
            try
            {
                s_cronCancel = new CancellationTokenSource();
                new System.Threading.Thread(() => _cron_process(s_cronCancel.Token)) { IsBackground = true }.Start();
                new System.Threading.Thread(() => _cron_execute(s_cronCancel.Token)) { IsBackground = true }.Start();
            }
            catch (Exception) { return false; }
            return true;
        }

        /// <summary>
        /// Returns false only if Start was never called. The threads notice the cancellation on
        /// their next loop pass.
        /// </summary>
        public bool Stop()
        {
            if (s_cronCancel != null)
            {
                s_cronCancel.Cancel();
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// A timer entry whose public fields are read and changed by CronFunc's process thread under
    /// _cronLock.
    /// </summary>
    public class CronTask
    {
        public List<CronLine> cronLines;
        public string id;
        public string type;
        public bool actived;
        /// <summary>
        /// One-shot form: a single "Normal" line pinned to one exact UTC second, date included, so
        /// it can match only once. Example: min 5 at 10:00:07 UTC gives a line for 10:05:07 on that
        /// same date.
        /// </summary>
        public CronTask(string i, string t, int min)
        {
            id = i;
            type = t;
            actived = true;
            cronLines = new List<CronLine>();
            cronLines.Add(new CronLine(DateTime.UtcNow.AddMinutes(min), "Normal"));
        }
        /// <summary>
        /// The type argument t selects extra lines. "0" adds a "ZoneEnd" line d minutes after the
        /// start. "2" adds one "Normal" line per minute after the start, d lines with it.
        /// </summary>
        public CronTask(string i, int w, int s, int d, string t)
        {
            // Weekly form: type is always "schedule", whatever t is. w is a weekday bit mask (bit
            // 0 Sunday to bit 6 Saturday, as in DayOfWeek) and s is the start in seconds after
            // midnight UTC.
            id = i;
            type = "schedule";
            actived = true;
            cronLines = new List<CronLine>();
            cronLines.Add(new CronLine(w, s, "Normal"));
            if (t.Equals(Model.ScheduleModel.ScheduleTypeConst.ZONE))
            {
                // Example: s 28800 (08:00:00) with d 30 puts ZoneEnd at 30600, which is 08:30:00.
                // A zone end past midnight is moved to the next weekday inside CronLine.
                cronLines.Add(new CronLine(w, s + d * 60, "ZoneEnd"));
            }
            else if (t.Equals(Model.ScheduleModel.ScheduleTypeConst.CONTINUATION))
            {
                // k starts at 1 because the start line already covers the first minute. With d 3
                // and a start of 08:00:00, lines fall at 08:00, 08:01 and 08:02.
                for (int k = 1; k < d; k++)
                {
                    cronLines.Add(new CronLine(w, s + k * 60, "Normal"));
                }
            }
        }
    }
    /// <summary>
    /// One fired line waiting in the queue. ID and Type copy the task's id and type, and Content
    /// copies the line's cronType.
    /// </summary>
    public class CronExecute
    {
        public string ID { get; set; }
        public string Type { get; set; }
        public string Content { get; set; }
    }
    /// <summary>
    /// A match pattern with one flag per possible value of each time field. GetWakeUpTimePoint
    /// needs the flags for all six current values to be set.
    /// </summary>
    public class CronLine
    {
        public string cronType;
        public bool[] cl_Secs;
        public bool[] cl_Mins;
        public bool[] cl_Hrs;
        public bool[] cl_Days;
        public bool[] cl_Mons;
        public bool[] cl_Dow;
        public CronLine(DateTime dt, string type = "Normal")
        {
            cronType = type;
            cl_Secs = new bool[60];
            cl_Mins = new bool[60];
            cl_Hrs = new bool[24];
            cl_Days = new bool[32];
            cl_Mons = new bool[13];
            cl_Dow = new bool[7];
            // Arrays from new bool[] already start false. This loop sets them false again, nesting
            // by size so each array is indexed only within its length (60, 32, 24, 13, 7).
            for (int i = 0; i < 60; i++)
            {
                cl_Secs[i] = false;
                cl_Mins[i] = false;
                if (i < 32)
                {
                    cl_Days[i] = false;
                    if (i < 24)
                    {
                        cl_Hrs[i] = false;
                        if (i < 13)
                        {
                            cl_Mons[i] = false;
                            if (i < 7)
                            {
                                cl_Dow[i] = false;
                            }
                        }
                    }
                }
            }
            // DateTime fields fit these arrays exactly: Day 1 to 31, Month 1 to 12, and DayOfWeek
            // 0 to 6 with Sunday as 0.
            int second = dt.Second;
            int minute = dt.Minute;
            int hour = dt.Hour;
            int day = dt.Day;
            int mon = dt.Month;
            int dow = (int)dt.DayOfWeek;

            cl_Secs[second] = true;
            cl_Mins[minute] = true;
            cl_Hrs[hour] = true;
            cl_Days[day] = true;
            cl_Mons[mon] = true;
            cl_Dow[dow] = true;


        }

        public CronLine(int weeks, int seconds, string type = "Normal")
        {
            cronType = type;
            cl_Secs = new bool[60];
            cl_Mins = new bool[60];
            cl_Hrs = new bool[24];
            cl_Days = new bool[32];
            cl_Mons = new bool[13];
            cl_Dow = new bool[7];
            for (int i = 0; i < 60; i++)
            {
                cl_Secs[i] = false;
                cl_Mins[i] = false;
                if (i < 32)
                {
                    // Days and months are all set true here, unlike in the one-shot constructor,
                    // so only weekday, hour, minute and second decide a match and the line recurs
                    // every week.
                    cl_Days[i] = true;
                    if (i < 24)
                    {
                        cl_Hrs[i] = false;
                        if (i < 13)
                        {
                            cl_Mons[i] = true;
                            if (i < 7)
                            {
                                cl_Dow[i] = false;
                            }
                        }
                    }
                }
            }
            // A time at or past one day moves to the next weekday by rotating the bit mask left
            // once. Example: 0x40 (bit 6) becomes 0x01, so Saturday wraps to Sunday, and 0x06
            // becomes 0x0C. Only one day is subtracted, so 172800 or more still overflows below.
            if (seconds >= 86400)
            {
                seconds = seconds - 86400;
                if ((weeks & 0x40) > 0)
                {
                    weeks = (weeks << 1) & 0x7e | 0x01;
                }
                else
                {
                    weeks = (weeks << 1) & 0x7f;
                }
            }
            // After the wrap, a value below 86400 splits into clock fields. For example, 95400
            // becomes 9000 on the next weekday, which is 02:30:00.
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            int second = ts.Seconds;
            int minute = ts.Minutes;
            int hour = ts.Hours;
            cl_Secs[second] = true;
            cl_Mins[minute] = true;
            cl_Hrs[hour] = true;

            // Each of the seven low bits of weeks enables one weekday and higher bits are ignored.
            // A weeks value of 0 gives a line that never matches.
            for (int i = 0; i < 7; i++)
            {
                cl_Dow[i] = ((weeks >> i) & 0x01) == 1;
            }
        }

    }
    public class ScheduleFunc
    {
        #region  单例实现
        private static readonly object _createLockObj = new object();
        private static ScheduleFunc _instance;
        public static ScheduleFunc GetInstance()
        {
            if (_instance == null)
                lock (_createLockObj)
                    if (_instance == null)
                        _instance = new ScheduleFunc();
            return _instance;
        }
        #endregion
        /// <summary>
        /// Details maps a CronLine cronType ("Normal" or "ZoneEnd") to the commands to publish, one
        /// per gateway IMEI.
        /// </summary>
        public class ScheduleTask
        {
            public string ID { get; set; }
            public string ScheduleID { get; set; }
            public Dictionary<string, List<CentralParse.Sys.SystemControl>> Details { get; set; }
        }
        /// <summary>
        /// Guards scheduleTasksList, which the check thread writes and ScheduleTimesUp reads on
        /// whichever thread calls it.
        /// </summary>
        static object _scheduleLock = new object();
        CancellationTokenSource s_scheduleCancel;
        List<ScheduleTask> scheduleTasksList = new List<ScheduleTask>();
        public ScheduleFunc()
        {

        }
        /// <summary>
        /// UpdateScheduleTask carries the fields CronFunc.SetScheduleCron takes, and
        /// CancelScheduleTask carries a cron ID, as RemoveScheduleCron takes.
        /// </summary>
        public event EventHandler<Model.ScheduleModel.ScheduleForCronModel> UpdateScheduleTask;
        public event EventHandler<string> CancelScheduleTask;
        /// <summary>
        /// Takes the same tuple shape CronFunc raises: Item1 is the cron ID and Item2 the line
        /// type. Unknown IDs do nothing. Validity is checked again in the database at fire time, so
        /// a schedule turned off between syncs sends nothing and is cancelled here. A valid
        /// schedule with no entry for the type also sends nothing.
        /// </summary>
        public void ScheduleTimesUp(Tuple<string, string> cronID)
        {
            string _cronID = cronID.Item1;
            string _type = cronID.Item2;
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}] ScheduleFunc Timesup: {_cronID} ({_type})");
            lock (_scheduleLock)
            {
                ScheduleTask sc = scheduleTasksList.Where(x => x.ID.Equals(cronID.Item1)).FirstOrDefault();
                if (sc != null)
                {
                    if (MySql.MySqlHelper.CheckMsScheduleIsValid(sc.ScheduleID))
                    {
                        if (sc.Details.ContainsKey(_type))
                        {

                            // Publishing runs inside _scheduleLock, so a sync pass waiting to
                            // update Details is blocked until every command here has been sent.
                            foreach (CentralParse.Sys.SystemControl subsc in sc.Details[_type])
                            {
                                MQTTClient.GetInstance("").Publish("/Schedule/Control/ScheduleFunc", Newtonsoft.Json.JsonConvert.SerializeObject(subsc));
                                string strControls = "";
                                foreach (string ctrl in subsc.Controls)
                                {
                                    strControls = strControls + ctrl + ",";
                                }
                                string strCodes = "";
                                foreach (string code in subsc.Codes)
                                {
                                    strCodes = strCodes + code + ",";
                                }
                                string logCtrl = string.Format("ScheduleFunc: {0};{1};{2};{3}", subsc.Type, subsc.Imei, strCodes, strControls);
                                LogSaver.LogTxtSaver.GetInstance().Save(logCtrl);
                            }
                        }
                    }
                    else
                    {
                        // The cancellation is reported before the entry is dropped. The cron task
                        // in CronFunc is removed only by whoever handles the event.
                        CancelScheduleTask(this, cronID.Item1);
                        scheduleTasksList.Remove(sc);
                    }
                }
            }
        }
        /// <summary>
        /// 延迟10秒后开始检查计划任务
        /// 每0.5秒循环一次
        /// 约每5.5秒与数据库同步
        /// </summary>
        /// <param name="token"></param>
        private void _check(CancellationToken token)
        {
            System.Threading.Thread.Sleep(10000);
            bool running = true;
            int t = 0;
            while (running)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    running = false;
                    break;
                }
                // The sync runs only on the pass where t has reached 10, which also resets t. The
                // other passes just sleep.
                if (t < 10)
                {
                    t++;

                }
                else
                {
                    t = 0;
                    if (running)
                    {
                        try
                        {
                            List<MySql.Models.Schedule> slist = MySqlHelper.GetAllSchedules();
                            foreach (var s in slist)
                            {
                                // Gateways are resolved once per schedule and shared by all of its
                                // details.
                                Dictionary<string, List<string>> imeiCodes = MySqlHelper.GetImeiDictByDevIDs(s.ScheduleDevices.Select(x => x.DevId).ToList());
                                foreach (var sd in s.ScheduleDetails)
                                {
                                    // The cron ID joins the schedule and detail IDs, so schedule
                                    // "7" with detail "3" gives "Cron_Schedule_7_3", and each
                                    // detail gets its own cron task.
                                    string _cronID = "Cron_Schedule_" + s.Id + "_" + sd.Id;
                                    if (sd.Status.Equals("valid"))
                                    {
                                        // A new dictionary is built on each pass, so an edited
                                        // detail's commands fully replace the stored ones.
                                        Dictionary<string, List<CentralParse.Sys.SystemControl>> sdcs = new Dictionary<string, List<CentralParse.Sys.SystemControl>>();

                                        string Key = sd.Key;
                                        string Value = sd.Value.ToString();
                                        string Formula;
                                        switch (sd.Key)
                                        {
                                            case "switch":
                                                Key = "Switch"; break;
                                            case "mode":
                                                Key = "Mode"; break;
                                            case "windSpeed":
                                                Key = "WindLevel"; break;
                                            case "swingWind":
                                                Key = "Swing"; break;
                                            case "ventilationMode":
                                                Key = "AirMode"; break;
                                            case "screenMark":
                                                Key = "Colatorium"; break;
                                            case "sleep":
                                                Key = "Sleep"; break;
                                            case "heating":
                                                Key = "Heater"; break;
                                            case "healthy":
                                                Key = "Health"; break;
                                            case "clean":
                                                Key = "Clean"; break;
                                            case "windSpeedLock":
                                                Key = "WindLevelLock"; break;
                                            case "tempLock":
                                                Key = "SetTemLock"; break;
                                            case "temp":
                                                // Same key translation as CentralFunc.Active. "temp"
                                                // values get a zero appended, so 24 becomes 240.
                                                Key = "SetTem"; Value = Value + "0"; break;
                                            case "modeLock":
                                                Key = "ModeLock"; break;
                                            case "switchLock":
                                                Key = "SwitchLock"; break;
                                            case "allLock":
                                                Key = "AllLock"; break;
                                        }
                                        Formula = Key + ":" + Value;
                                        if (!sdcs.ContainsKey("Normal"))
                                        {
                                            sdcs.Add("Normal", new List<CentralParse.Sys.SystemControl>());
                                        }
                                        foreach (var imei in imeiCodes.Keys)
                                        {
                                            CentralParse.Sys.SystemControl sc = new CentralParse.Sys.SystemControl
                                            {
                                                Type = "s",
                                                Imei = imei,
                                                Codes = imeiCodes[imei],
                                                Controls = new List<string>() { Formula },
                                            };
                                            sdcs["Normal"].Add(sc);
                                        }
                                        // Zone details also send ValueEnd when the zone ends,
                                        // scaled for temperature like Value.
                                        if (sd.Type.Equals(Model.ScheduleModel.ScheduleTypeConst.ZONE))
                                        {
                                            string ValueEnd = sd.ValueEnd.ToString();
                                            if (Key.Equals("SetTem")) ValueEnd = ValueEnd + "0";
                                            string FormulaEnd = Key + ":" + ValueEnd;
                                            if (!sdcs.ContainsKey("ZoneEnd"))
                                            {
                                                sdcs.Add("ZoneEnd", new List<CentralParse.Sys.SystemControl>());
                                            }
                                            foreach (var imei in imeiCodes.Keys)
                                            {
                                                CentralParse.Sys.SystemControl sc = new CentralParse.Sys.SystemControl
                                                {
                                                    Type = "s",
                                                    Imei = imei,
                                                    Codes = imeiCodes[imei],
                                                    Controls = new List<string>() { FormulaEnd }
                                                };
                                                sdcs["ZoneEnd"].Add(sc);
                                            }
                                        }

                                        lock (_scheduleLock)
                                        {
                                            ScheduleTask st = scheduleTasksList.Where(x => x.ID.Equals(_cronID)).FirstOrDefault();
                                            if (st != null)
                                            {
                                                st.Details = sdcs;
                                            }
                                            else
                                            {
                                                scheduleTasksList.Add(new ScheduleTask() { ID = _cronID, ScheduleID = s.Id, Details = sdcs });
                                            }
                                        }
                                        // Raised for every valid detail on every sync, whether or
                                        // not anything changed.
                                        UpdateScheduleTask(this, new Model.ScheduleModel.ScheduleForCronModel(_cronID, sd.Utcdays, sd.TotalSeconds, sd.Duration, sd.Type));

                                    }
                                    else
                                    {
                                        // An invalid detail only raises the cancel event. Any
                                        // ScheduleTask already stored under this ID stays in the
                                        // list.
                                        CancelScheduleTask(this, _cronID);
                                    }
                                }

                            }

                        }
                        catch (Exception e)
                        {
                            // Any failure, such as a database error, ends the rest of this sync
                            // pass after being logged. The next attempt comes eleven passes later.
                            LogTxtSaver.GetInstance().Save(e.Message, DateTime.Now);
                        }
                    }
                }
                System.Threading.Thread.Sleep(500);
            }
        }
        public bool Start()
        {
            try
            {
                s_scheduleCancel = new CancellationTokenSource();
                // Unlike CronFunc's threads, this one is not a background thread, so it keeps the
                // process running until Stop cancels it.
                new System.Threading.Thread(() => _check(s_scheduleCancel.Token)).Start();
            }
            catch (Exception) { return false; }
            return true;
        }

        /// <summary>
        /// Returns false if Start never ran. The thread exits at its next token check, which can
        /// come only after the initial 10-second wait or a sync already in progress.
        /// </summary>
        public bool Stop()
        {
            if (s_scheduleCancel != null)
            {
                s_scheduleCancel.Cancel();
                return true;
            }
            else
                return false;
        }

    }
}
