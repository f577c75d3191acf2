/*
 * Serves HTTP endpoints that list, read, create and rename schedules, save and delete their timed
 * detail rows, soft-delete schedules, and bind devices to them. Actions identify the caller by the
 * user ID read from the request. Apart from List, they check access through _isOwner, which lets
 * accounts with Role 1 or lower act on any schedule and other accounts only on schedules they
 * created. Before each detail row is stored, SaveDetails turns its local clock time and weekday
 * names into UTC seconds of the day and a UTC weekday bitmask, using _timeTranslate and
 * _dayStringToWeeks. Most batch actions call SaveChanges per item, so items handled before a
 * failure stay written even when the response reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.ScheduleDTOs;
using CentralControlApi.Filter;
using CentralControlApi.Helper;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySql;
using MySql.Models;

namespace CentralControlApi.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class ScheduleController : ControllerBase
    {
        /// <summary>
        /// The one context used by every action and by _isOwner, so ownership checks and the writes
        /// they guard read the same data.
        /// </summary>
        private readonly AuxDataContext _dbContext;

        public ScheduleController(AuxDataContext dbContext)
        {
            _dbContext = dbContext;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<Schedule> List()
        {
            var userID = CommonHelper.GetUserIDFromHttpRequest(Request);

            // A token whose user ID no longer matches a user row makes the request fail with an
            // exception rather than an empty list.
            var loginuser = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();

            if (loginuser == null)
            {
                throw new Exception("当前账号不存在！");
            }

            // Same rule as _isOwner: Role 2 and above sees only its own non-deleted schedules,
            // while Role 0 or 1 sees every non-deleted schedule.
            if (loginuser.Role > 1)
            {
                return _dbContext.Schedules.Where(x => x.Status != "deleted" && x.Creator.Equals(userID)).ToList();
            }

            return _dbContext.Schedules.Where(x => x.Status != "deleted").ToList();
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<string> CurrentDevices(string scheduleID)
        {
            // An unknown or foreign schedule yields an empty list, the same answer as a schedule
            // with no bound devices, so callers cannot tell the two apart.
            if (!_isOwner(_dbContext.Schedules.Where(x => x.Id == scheduleID).FirstOrDefault()))
            {
                return new List<string>();
            }
            return _dbContext.ScheduleDevices.Where(cds => cds.ScheduleId == scheduleID).Select(cds => cds.DevId).ToList();
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public ScheduleViewModel Get(string id)
        {
            var record = _dbContext.Schedules.Where(x => x.Id.Equals(id)).FirstOrDefault();
            // A missing or foreign schedule both produce a null body. Status is not filtered, so a
            // soft-deleted schedule is still returned with Status "deleted".
            if (record != null && _isOwner(record))
            {
                ScheduleViewModel vm = new ScheduleViewModel();
                vm.Id = record.Id;
                vm.Name = record.Name;
                vm.Remark = record.Remark;
                vm.Status = record.Status;
                // Loads every detail row of the schedule, whatever its Status.
                vm.Details = _dbContext.ScheduleDetails.Where(x => x.ScheduleId.Equals(id)).ToArray();

                return vm;
            }

            return null;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Save(ScheduleSaveModel csm)
        {
            HttpResultModel result = new HttpResultModel();

            // A matching Id means update. Otherwise a new schedule is created and any Id the
            // client sent is ignored.
            var existSchedule = _dbContext.Schedules.Where(x => x.Id.Equals(csm.Id)).FirstOrDefault();
            if (existSchedule != null && !_isOwner(existSchedule))
            {
                result.Message = "无权修改该日程！";
                return result;
            }
            if (existSchedule != null)
            {
                existSchedule.Name = csm.Name;
                existSchedule.Remark = csm.Remark;
                // Only Name and Remark change on update; Creator and Status keep their stored
                // values.
                _dbContext.SaveChanges();

                result.Success = true;
                // The update result wraps the Id in an object, while the create branch returns the
                // bare id string, so clients must handle both shapes.
                result.Result = new { existSchedule.Id };
                result.Message = "更新日程信息成功！";
            }
            else
            {
                var userID = CommonHelper.GetUserIDFromHttpRequest(Request);
                // A fresh GUID becomes the key, and Status starts as "valid", the value List and
                // the soft delete rely on.
                var id = CommonHelper.GetGUID();

                _dbContext.Schedules.Add(new Schedule
                {
                    Id = id,
                    Name = csm.Name,
                    Remark = csm.Remark,
                    Creator = userID,
                    Status = "valid"
                });
                _dbContext.SaveChanges();

                result.Success = true;
                result.Result = id;
                result.Message = "保存日程信息成功！";
            }

            return result;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel SaveDetails(ScheduleDetail[] sda)
        {
            HttpResultModel result = new HttpResultModel();

            // A null or empty array writes nothing but still reports success.
            if (sda != null && sda.Length > 0)
            {
                foreach (var sd in sda)
                {
                    // For example, Time "08:30:00 GMT+0800" with Days "MON" gives TotalSeconds
                    // 1800 and Utcdays 2. Any invalid item stops the loop, and items saved earlier
                    // in the same array stay saved.
                    var timeInfo = _timeTranslate(sd.Time, sd.Days);
                    if (timeInfo.Item1 == null)
                    {
                        result.Message = "时间格式有误！";
                        return result;
                    }
                    sd.TotalSeconds = timeInfo.Item1.Value;
                    sd.Utcdays = timeInfo.Item2.Value;

                    var exist = _dbContext.ScheduleDetails.Where(x => x.Id.Equals(sd.Id)).FirstOrDefault();
                    // For an existing row the stored ScheduleId decides ownership, not the
                    // submitted one. The update below never copies ScheduleId, so a detail cannot
                    // be moved to another schedule.
                    if (!_isOwner(_dbContext.Schedules.Where(x => x.Id == (exist ?? sd).ScheduleId).FirstOrDefault()))
                    {
                        result.Message = "无权修改该日程！";
                        return result;
                    }
                    if (exist == null)
                    {
                        // A new row always gets a server GUID, replacing whatever Id the client
                        // sent.
                        sd.Id = CommonHelper.GetGUID();
                        _dbContext.ScheduleDetails.Add(sd);
                        _dbContext.SaveChanges();
                    }
                    else
                    {
                        exist.Key = sd.Key;
                        exist.Name = sd.Name;
                        exist.Value = sd.Value;
                        exist.Time = sd.Time;
                        exist.Days = sd.Days;
                        exist.Remark = sd.Remark;
                        exist.Status = sd.Status;
                        exist.TotalSeconds = sd.TotalSeconds;
                        exist.Utcdays = sd.Utcdays;
                        exist.Duration = sd.Duration;
                        exist.Type = sd.Type;
                        exist.ValueEnd = sd.ValueEnd;
                        _dbContext.SaveChanges();
                    }
                }
            }

            result.Success = true;
            result.Result = "0";
            result.Message = "保存日程参数成功！";
            return result;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Delete(ScheduleDeleteModel cdm)
        {
            HttpResultModel result = new HttpResultModel();
            string type = cdm.Type;
            switch (type)
            {
                #region delete

                // Soft delete: schedules are only marked "deleted", so their details and device
                // bindings stay in their tables.
                case "delete":
                    if (cdm.ScheduleIds == null || cdm.ScheduleIds.Length < 1)
                    {
                        result.Message = "列表为空！";
                        break;
                    }

                    bool ret = true;
                    string failID = "";

                    // The loop does not stop on a failure. Owned schedules are still marked, and
                    // Success is false if any single id failed.
                    foreach (var cid in cdm.ScheduleIds)
                    {
                        var schedule = _dbContext.Schedules.Where(x => x.Id == cid).FirstOrDefault();
                        if (schedule != null && _isOwner(schedule))
                        {
                            schedule.Status = "deleted";
                            _dbContext.SaveChanges();
                        }
                        else
                        {
                            ret = false;
                            failID += cid.ToString() + " ";
                        }
                    }

                    result.Success = ret;
                    if (!ret)
                    {
                        result.Message = "id为 " + failID + "的日程删除失败！";
                        break;
                    }

                    result.Message = "删除成功！";

                    break;

                #endregion delete

                // Falls through to default, so this type is reported as an invalid parameter like
                // any unknown type.
                case "delete-vdata-admin":

                default:
                    result.Message = "参数无效！";

                    break;
            }

            return result;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel DeleteDetail(ScheduleDetailDeleteModel cddm)
        {
            HttpResultModel result = new HttpResultModel();

            string type = cddm.Type;
            switch (type)
            {
                #region delete

                // Hard delete: rows are removed, unlike the status flag used for schedules.
                case "delete":
                    if (cddm.DetailIds == null || cddm.DetailIds.Length < 1)
                    {
                        result.Message = "列表为空！";
                        break;
                    }

                    bool ret = true;
                    string failID = "";

                    foreach (var did in cddm.DetailIds)
                    {
                        var detail = _dbContext.ScheduleDetails.Where(x => x.Id == did).FirstOrDefault();
                        // Ownership is checked through the parent schedule. A detail whose
                        // schedule is gone counts as a failure because _isOwner returns false for
                        // null.
                        if (detail != null && _isOwner(_dbContext.Schedules.Where(x => x.Id == detail.ScheduleId).FirstOrDefault()))
                        {
                            _dbContext.ScheduleDetails.Remove(detail);
                        }
                        else
                        {
                            ret = false;
                            failID += did.ToString() + " ";
                        }
                    }

                    // One SaveChanges commits every removal queued in the loop, including when
                    // some ids failed.
                    _dbContext.SaveChanges();

                    result.Success = ret;
                    if (!ret)
                    {
                        result.Message = "id为 " + failID + "的日程详情删除失败！";
                        break;
                    }

                    result.Message = "删除成功！";

                    break;

                #endregion delete

                default:
                    result.Message = "参数无效！";

                    break;
            }

            return result;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Binding(ScheduleBindingModel cbm)
        {
            HttpResultModel result = new HttpResultModel();
            var devIDs = cbm.DevIDs;
            var scheduleID = cbm.ScheduleID;
            var type = cbm.Type;
            // An empty device list is rejected before the schedule or the type is looked at.
            if (devIDs == null || devIDs.Length < 1)
            {
                result.Message = "设备列表为空！";
            }
            else
            {
                bool ret = true;
                string failID = "";

                var schedule = _dbContext.Schedules.Where(x => x.Id == scheduleID).FirstOrDefault();
                // Ownership is checked once for the schedule. Each device is then only checked for
                // existence.
                if (schedule == null || !_isOwner(schedule))
                {
                    result.Message = "日程选择有误！";
                    return result;
                }

                switch (type)
                {
                    #region bind

                    case "bind":
                        foreach (var devID in devIDs)
                        {
                            var device = _dbContext.Devices.Where(x => x.Id == devID).FirstOrDefault();
                            if (device != null)
                            {
                                // An existing pair is skipped, so binding is idempotent and never
                                // creates duplicate rows. Skipped pairs still count as success.
                                var scd = _dbContext.ScheduleDevices.Where(x => x.DevId == devID && x.ScheduleId == scheduleID).FirstOrDefault();
                                if (scd == null)
                                {
                                    _dbContext.ScheduleDevices.Add(new ScheduleDevice
                                    {
                                        Id = CommonHelper.GetGUID(),
                                        ScheduleId = scheduleID,
                                        DevId = devID
                                    });
                                    _dbContext.SaveChanges();
                                }
                            }
                            else
                            {
                                ret = false;
                                failID += devID.ToString() + " ";
                            }
                        }

                        result.Success = ret;
                        if (!ret)
                        {
                            result.Message = "id为 " + failID + "的设备绑定失败！";
                            break;
                        }

                        result.Message = "设备绑定日程成功！";
                        break;

                    #endregion bind

                    #region unbind

                    // A device that is not bound to this schedule counts as a failure, so
                    // unbinding twice reports the second attempt as failed.
                    case "unbind":
                        foreach (var devID in devIDs)
                        {
                            var scd = _dbContext.ScheduleDevices.Where(x => x.DevId == devID && x.ScheduleId == scheduleID).FirstOrDefault();
                            if (scd != null)
                            {
                                _dbContext.ScheduleDevices.Remove(scd);
                                _dbContext.SaveChanges();
                            }
                            else
                            {
                                ret = false;
                                failID += devID.ToString() + " ";
                            }
                        }

                        result.Success = ret;
                        if (!ret)
                        {
                            result.Message = "id为 " + failID + "的设备解除绑定失败！";
                            break;
                        }

                        result.Message = "设备解除绑定成功！";
                        break;

                    #endregion unbind

                    default:
                        result.Message = "参数无效！";
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// 当前账号可否操作该日程：与List一致，Role不大于1的账号可操作全部，其他账号只可操作自己创建的日程
        /// </summary>
        private bool _isOwner(Schedule schedule)
        {
            var userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            var loginuser = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            // A null schedule returns false, so callers can pass FirstOrDefault results straight
            // in. The user row is read again on each call.
            return schedule != null && loginuser != null && (loginuser.Role <= 1 || schedule.Creator == userID);
        }

        /// <summary>
        /// Returns (UTC seconds of day, UTC weekday mask), or (null, null) when the clock fields or
        /// the days cannot be parsed. An optional second space-separated token gives the zone as
        /// GMT±HHMM; without one, 28800 seconds (UTC+8) is assumed.
        /// </summary>
        private Tuple<int?, int?> _timeTranslate(string TimeString, string days)
        {
            string[] lStr = TimeString.Split(' ');

            int tzSeconds = 28800;
            if (lStr.Length > 1)
            {
                // HHMM is split arithmetically, which also works for negative zones: "GMT-0530"
                // gives -530, tzH -5, tzM -30, and so -19800 seconds.
                int tzHM = Int32.Parse(lStr[1].Replace("GMT", "").Replace("+", ""));
                int tzH = tzHM / 100;
                int tzM = tzHM - tzH * 100;
                tzSeconds = tzH * 3600 + tzM * 60;
            }

            string sHour = "0";
            string sMinutes = "0";
            string sSeconds = "0";
            // Missing minute or second parts default to "0", so "8" means 08:00:00. Fields beyond
            // the third are ignored, and values are not range-checked.
            string[] hmsStr = lStr[0].Split(':');
            if (hmsStr.Length >= 3)
            {
                sHour = hmsStr[0];
                sMinutes = hmsStr[1];
                sSeconds = hmsStr[2];
            }
            else if (hmsStr.Length == 2)
            {
                sHour = hmsStr[0];
                sMinutes = hmsStr[1];
            }
            else if (hmsStr.Length == 1)
            {
                sHour = hmsStr[0];
            }

            try
            {
                int time = Int32.Parse(sHour) * 3600 + Int32.Parse(sMinutes) * 60 + Int32.Parse(sSeconds);

                time -= tzSeconds;

                // Inside the try, so null Days also ends in the null pair rather than an
                // exception.
                int weekdays = _dayStringToWeeks(days);
                // Converting back past midnight moves every selected day one earlier. Bit 0 (SUN)
                // is first copied to bit 7 so the right shift wraps it to bit 6 (SAT). Example:
                // "07:00" at +0800 gives -3600, which becomes 82800, and MON (2) becomes SUN (1).
                if (time < 0)
                {
                    time += 86400;

                    if ((weekdays & 1) > 0)
                    {
                        weekdays += 128;
                    }

                    weekdays >>= 1;
                }
                else if (time >= 86400)
                {
                    time -= 86400;

                    weekdays <<= 1;
                    if (weekdays >= 128)
                    {
                        weekdays += 1;
                        weekdays &= 127;
                    }
                }

                return new Tuple<int?, int?>(time, weekdays);
            }
            catch (Exception)
            {
                return new Tuple<int?, int?>(null, null);
            }
        }

        /// <summary>
        /// Builds a 7-bit mask by substring match on three-letter English day names: SUN is bit 0
        /// through SAT at bit 6. For example, "MON,WED" gives 2 + 8 = 10. Case matters, and
        /// unmatched text adds nothing, so an unrecognised string yields 0.
        /// </summary>
        private int _dayStringToWeeks(string days)
        {
            int weeks = 0;
            if (days.Contains("SUN"))
            {
                weeks += 1;
            }
            if (days.Contains("MON"))
            {
                weeks += 1 << 1;
            }
            if (days.Contains("TUE"))
            {
                weeks += 1 << 2;
            }
            if (days.Contains("WED"))
            {
                weeks += 1 << 3;
            }
            if (days.Contains("THU"))
            {
                weeks += 1 << 4;
            }
            if (days.Contains("FRI"))
            {
                weeks += 1 << 5;
            }
            if (days.Contains("SAT"))
            {
                weeks += 1 << 6;
            }

            return weeks & 0x7f;
        }
    }
}
