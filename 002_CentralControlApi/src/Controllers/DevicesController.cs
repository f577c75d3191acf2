/*
 * Serves device lists, device allocation and running-data queries, each limited to what the
 * requesting account may see or manage. Get builds the visible device list from the caller's role
 * and allocation. _hasDevice reuses that list to gate Rename and the running-data reads, while
 * _manages hands the "may this caller act on that account" decision to UserController. Allocate
 * links or unlinks devices through UserDevices rows and keeps a device from being held by two
 * active charging accounts. Datas and Switch both read records through _runnings, which finds the
 * device's gateway and numbers and queries Sqlite.SqliteHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CentralControlApi.DTOs.DeviceDTOs;
using CentralControlApi.Filter;
using CentralControlApi.Helper;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MySql;
using MySql.Models;
using static CentralControlApi.DTOs.CommonDTOs;
using System.Diagnostics;

namespace CentralControlApi.Controllers
{
    /// <summary>
    /// Devices
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class DevicesController : ControllerBase
    {
        /// <summary>
        /// Shared by every action in this controller and also passed to the UserController built in
        /// _manages.
        /// </summary>
        private readonly MilerelDataContext _dbContext;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbContext"></param>
        public DevicesController(MilerelDataContext dbContext)
        {
            _dbContext = dbContext;
        }

        #region Device

        /// <summary>
        /// 获取设备列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<Alldeviceview> Get()
        {
            var list = new List<Alldeviceview>();

            // If no Users row matches the ID taken from the request, the list stays empty and an
            // empty list is returned.
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            var user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            if (user != null)
            {
                // Role 0 or 1, or Allocation "all", sees every device. For example, a user with
                // Role 2 and any other Allocation value sees only devices linked to it through
                // UserDevices.
                if (user.Role <= 1 || user.Allocation=="all")
                {
                    list = _dbContext.Alldeviceviews.ToList();
                }
                else
                {
                    // The join yields one view row per matching UserDevices row, so the result
                    // follows the link rows for this user.
                    list = (from ud in _dbContext.UserDevices
                           join all in _dbContext.Alldeviceviews
                           on ud.DevId equals all.DevId
                           select new { ud, all })
                           .Where(h => h.ud.UserId == userID)
                           .Select(h => h.all)
                           .ToList();
                }
            }
            
            return list;
        }

        /// <summary>
        /// 已分配设备
        /// </summary>
        /// <param name="uID"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<string> AllocatedDevs(string uID)
        {
            // A caller may query its own ID or an account it manages; anything else gets an empty
            // list rather than an error.
            if (uID != CommonHelper.GetUserIDFromHttpRequest(Request) && !_manages(uID))
            {
                return new List<string>();
            }
            var user = _dbContext.Users.Where(x => x.Id.Equals(uID)).FirstOrDefault();
            // Unlike Get, Role is not checked here; only Allocation "all" returns every device ID.
            // An unknown uID falls through to the UserDevices query.
            if (user != null && user.Allocation== "all")
            {
                return _dbContext.Alldeviceviews.Select(all => all.DevId).ToList();
            }
            return _dbContext.UserDevices.Where(ud => ud.UserId.Equals(uID)).Select(ud => ud.DevId).ToList();
        }

        /// <summary>
        /// 已分配设备
        /// </summary>
        /// <param name="uID"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public int DevsCnt(string uID)
        {
            // Same access rule as AllocatedDevs, with 0 meaning refused.
            if (uID != CommonHelper.GetUserIDFromHttpRequest(Request) && !_manages(uID))
            {
                return 0;
            }
            var user = _dbContext.Users.Where(x => x.Id.Equals(uID)).FirstOrDefault();
            // An unknown user gives 0 here, while the count for a known user matches the length
            // AllocatedDevs returns.
            if(user!=null)
            {
                if(user.Allocation== "all")
                {
                    return _dbContext.Alldeviceviews.Count();
                }
                var list = _dbContext.UserDevices.Where(ud => ud.UserId.Equals(uID)).Select(ud => ud.DevId).ToList();
                return list.Count;
            }
            return 0;
        }

        /// <summary>
        /// 智能设备列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<string> SmartDevs()
        {
            var devInfo = new List<Alldeviceview>();

            // Same visibility rule as Get: Role at most 1 or Allocation "all" sees every device,
            // others only their linked ones.
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            var user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            if (user != null)
            {
                if (user.Role <= 1 || user.Allocation == "all")
                {
                    devInfo = _dbContext.Alldeviceviews.ToList();
                }
                else
                {
                    devInfo = (from ud in _dbContext.UserDevices
                               join all in _dbContext.Alldeviceviews
                               on ud.DevId equals all.DevId
                               select new { ud, all })
                           .Where(h => h.ud.UserId == userID)
                           .Select(h => h.all)
                           .ToList();
                }
            }

            // A charging account here is one with Charging 1 and Status above 0.
            var charging_user_ids = _dbContext.Users.Where(u => u.Charging.Equals(1) && u.Status > 0).Select(u => u.Id).ToList();
            // IDs of every device linked to any such account, whoever the caller is.
            var cus_devs = _dbContext.UserDevices.Where(ud => charging_user_ids.Contains(ud.UserId)).Select(ud => ud.DevId).ToList();

            var list = new List<string>();
            // Keeps visible devices that are also held by a charging account, in the order of
            // devInfo. Example: visible A, B, C and cus_devs [B] gives [B].
            foreach (var dev in devInfo)
            {
                if (cus_devs.Contains(dev.DevId))
                {
                    list.Add(dev.DevId);
                }
            }

            return list;
        }

        /// <summary>
        /// 设备分配
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Allocate(AllocateModel am)
        {
            var result = new HttpResultModel();

            // The target must be an account the caller manages; an unmanaged account and a missing
            // one both get the same "user does not exist" reply.
            var user = _manages(am.UserID) ? _dbContext.Users.Where(x => x.Id.Equals(am.UserID)).FirstOrDefault() : null;
            if (user != null)
            {
                // Loaded once before the switch, and used both to find rows to remove and to skip
                // devices already linked.
                var uds = _dbContext.UserDevices.Where(x => x.UserId.Equals(am.UserID)).ToList();

                // A Type other than "remove" or "add" changes nothing and still falls through to
                // the success reply.
                switch (am.Type)
                {
                    case "remove":
                        // 解绑
                        foreach (var devID in am.DevIDs)
                        {
                            // Removes every link row for that device on this user; an ID with no
                            // link removes nothing.
                            var urs = uds.Where(x => x.DevId.Equals(devID)).ToList();
                            _dbContext.UserDevices.RemoveRange(urs);
                        }
                        // One save covers all removals in the request.
                        _dbContext.SaveChanges();
                        break;
                    case "add":
                        //绑定
                        foreach (var devID in am.DevIDs)
                        {
                            // The exclusivity check runs only when the target account is itself a
                            // charging account.
                            if (user.Charging == 1)
                            {
                                //计费账号
                                //判断该设备是否分配给其他账户
                                var uc = _dbContext.UserDevices.Include(x => x.User).Where(x => x.DevId.Equals(devID)).ToList();
                                foreach (var ud in uc)
                                {
                                    // Only another active charging account blocks the add; links
                                    // held by the target itself, by non-charging accounts or by
                                    // accounts with Status 0 or below do not. Returning here skips
                                    // SaveChanges, so adds queued earlier in this request are not
                                    // saved by this call.
                                    if (ud.User.Charging == 1 && ud.User.Status>0 && ud.UserId != am.UserID)
                                    {
                                        result.Success = false;
                                        result.Result = new { code = "500.1", msg = devID };
                                        result.Message = "该设备已分配到计费账号！";
                                        return result;
                                    }
                                }
                            }


                            // Checks only the link rows that existed before this request, so an
                            // existing link is left alone and not duplicated.
                            var ud2 = uds.Where(x => x.DevId.Equals(devID)).FirstOrDefault();
                            if (ud2 == null)
                            {
                                // The new link row gets a fresh GUID as its key.
                                _dbContext.UserDevices.Add(new UserDevice { Id = CommonHelper.GetGUID(), DevId = devID, UserId = am.UserID });
                            }
                        }
                        _dbContext.SaveChanges();
                        break;
                }

            }
            else
            {
                result.Success = false;
                result.Result = new { code = "400", msg = "Error 404" };
                result.Message = "该用户不存在！";
                return result;
            }


            result.Success = true;
            result.Result = "";
            result.Message = "操作成功！";
            return result;
        }

        /// <summary>
        /// 修改设备名称
        /// </summary>
        /// <param name="rm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Rename(RenameModel rm)
        {
            var result = new HttpResultModel();

            // _hasDevice runs the full Get query, so only a device the caller can see is renamed;
            // a hidden device and a missing one both get the 404 reply.
            var dev = _hasDevice(rm.ID) ? _dbContext.Devices.Where(x => x.Id.Equals(rm.ID)).FirstOrDefault() : null;
            if (dev != null)
            {
                // The name is written to the Devices row, not to the Alldeviceviews view.
                dev.Name = rm.Name;
                _dbContext.SaveChanges();
            }
            else
            {
                result.Success = false;
                result.Result = "Error 404";
                result.Message = "该设备不存在！";
                return result;
            }

            result.Success = true;
            result.Result = "";
            result.Message = "操作成功！";
            return result;
        }

        /// <summary>
        /// 获取设备用量
        /// </summary>
        /// <param name="id"></param>
        /// <param name="st"></param>
        /// <param name="et"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<DataModel> Datas(string id, string st, string et)
        {
            var models = new List<DataModel>();

            // Convert.ToDateTime parses with the current culture; a null string gives
            // DateTime.MinValue and an unparseable one throws FormatException.
            var startDate = Convert.ToDateTime(st);
            var endDate = Convert.ToDateTime(et);

            foreach (var r in _runnings(id, startDate, endDate))
            {
                // Fan, AmbTemp and SetTemp are cast to int, and err is the string form of IduErr.
                models.Add(new DataModel { t = r.Time, sw = r.Power, mode = r.Mode, wind = (int)r.Fan, amb = (int)r.AmbTemp, set = (int)r.SetTemp, err = r.IduErr.ToString() });
            }
            return models;
        }

        /// <summary>
        /// 获取开关机量
        /// </summary>
        /// <param name="id"></param>
        /// <param name="st"></param>
        /// <param name="et"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<SwitchModel> Switch(string id, string st, string et)
        {
            var models = new List<SwitchModel>();

            var startDate = Convert.ToDateTime(st);
            var endDate = Convert.ToDateTime(et);

            foreach (var r in _runnings(id, startDate, endDate))
            {
                // The same records as Datas, keeping only time and power state.
                models.Add(new SwitchModel { t = r.Time, sw = r.Power });
            }
            return models;
        }

        /// <summary>
        /// The device's running records in its gateway's billing record files.
        /// </summary>
        private List<Sqlite.Models.IduRunning> _runnings(string id, DateTime st, DateTime et)
        {
            var dev = _dbContext.Alldeviceviews.Where(x => x.DevId == id).FirstOrDefault();
            // An empty list is returned when the device is missing, has no port or system number,
            // or is not in the caller's Get list.
            if (dev == null || dev.PortNum == null || dev.SysNum == null || !_hasDevice(id))
            {
                return new List<Sqlite.Models.IduRunning>();
            }
            // DevNum is passed minus one; for example device number 3 is passed as 2.
            return Sqlite.SqliteHelper.GetIduRunningList(st, et, dev.Imei, dev.PortNum.Value, dev.SysNum.Value, dev.DevNum - 1);
        }

        /// <summary>
        /// 该设备是否在当前账号的设备列表(Get)中
        /// </summary>
        private bool _hasDevice(string devID)
        {
            // Runs the whole Get query on every call.
            return Get().Any(x => x.DevId == devID);
        }

        /// <summary>
        /// 该账号是否在当前账号可管理的账号列表(User/List)中
        /// </summary>
        private bool _manages(string uID)
        {
            // The UserController is built on this context and ControllerContext, so its check sees
            // the same request and user.
            return new UserController(_dbContext) { ControllerContext = ControllerContext }._manages(uID);
        }
        #endregion
    }
}
