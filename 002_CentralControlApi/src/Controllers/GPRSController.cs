/*
 * Serves the gateway (GPRS) endpoints: listing all gateways, listing the devices attached to one
 * gateway, and replacing a gateway's IMEI. Every action uses the injected database context and
 * carries the authentication filter, the exception filter and the "AllowAllDomain" CORS policy.
 * Change first validates the new IMEI. It then rewrites every code prefixed with the MAC derived
 * from the old IMEI, updates the gateway row and adds a gateway log and a user log. All of this is
 * committed with one SaveChanges, and only after that is an MQTT message naming the old IMEI
 * published.
 */
using CentralControlApi.Client;
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.GPRSDTOs;
using CentralControlApi.Filter;
using CentralControlApi.Helper;
using MySql;
using MySql.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CentralControlApi.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class GPRSController : ControllerBase
    {
        /// <summary>
        /// Context injected per request; edits made through it are held in memory until SaveChanges
        /// is called.
        /// </summary>
        private readonly AuxDataContext _dbContext;
        public GPRSController(AuxDataContext dbContext)
        {
            _dbContext = dbContext;
        }
        /// <summary>
        /// 网关列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<Gpr> list()
        {
            return _dbContext.Gprs.ToList();
        }
        /// <summary>
        /// 网关对应的设备（列表）
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<DeviceModel> Devices(string id)
        {
            List<DeviceModel> deviceResult = new List<DeviceModel>();

            // An unknown id is not an error: the method then returns the empty list created above.
            Gpr findGprs = _dbContext.Gprs.Where(x => x.Id.Equals(id)).FirstOrDefault();

            if (findGprs != null)
            {
                // Devices are linked through the gateway's Gprs value, not its Id; Change keeps
                // that value equal to the MAC derived from the gateway's IMEI.
                deviceResult = _dbContext.Alldeviceviews.Where(all => all.Gprs == findGprs.Gprs).Select(all =>
                    new DeviceModel
                    {
                        ID = all.DevId,
                        Code = all.DevCode,
                        Name = all.DevName,
                        Status = all.DevStatus
                    }
                ).ToList();
            }

            return deviceResult;
        }

        /// <summary>
        ///  更改GPRS的imei号 ，设备的 Code里面记录了 Mac,在通过更改了imei后， 需要更改相关的设备code
        /// </summary>
        /// <param name="cm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Change(ChangeModel cm)
        {
            HttpResultModel hrm = new HttpResultModel();
            string userId = CommonHelper.GetUserIDFromHttpRequest(Request);

            // Result code returned on failure. It stays 500.0 for unexpected exceptions, such as a
            // null NewCode failing at the length check. Each validation below sets its own code
            // before throwing: 500.1 wrong length, 500.2 duplicate, 500.3 unknown current IMEI.
            string detailedMsg = "500.0";

            try
            {
                string currentImei = cm.CurrentCode;
                string newImei = cm.NewCode;
                // Only the length is checked, exactly 15 characters; the content is not.
                if (newImei.Length != 15)
                {
                    detailedMsg = "500.1";
                    throw new Exception("新网关号长度不对！");
                }
                Gpr findGpr = _dbContext.Gprs.Where(x => x.Imei.Equals(currentImei)).FirstOrDefault();

                if (findGpr != null)
                {
                    // The duplicate check runs before any entity is modified, so a rejected
                    // request leaves nothing pending.
                    Gpr isExistGpr = _dbContext.Gprs.Where(x => x.Imei.Equals(newImei)).FirstOrDefault();
                    if (isExistGpr != null)
                    {
                        detailedMsg = "500.2";
                        throw new Exception("所填网关号已存在！");
                    }

                    //所有该MAC下的设备code全部改为新的MAC[将所有涉及到该MAC的进行替换，无用数据也一并替换]
                    string currentMac = CentralParse.Helper.CommonHelper.ImeiToMac(currentImei);
                    string newMac = CentralParse.Helper.CommonHelper.ImeiToMac(newImei);

                    // The trailing hyphen keeps a MAC from matching a longer MAC that merely
                    // starts with it. Replace substitutes every occurrence of "oldMac-" in the
                    // code, not only the leading one.
                    List<DeviceElectLog> electLogs = _dbContext.DeviceElectLogs.Where(x => x.DevCode.StartsWith(currentMac + "-")).ToList();
                    foreach (DeviceElectLog d in electLogs)
                    {
                        d.DevCode = d.DevCode.Replace(currentMac + "-", newMac + "-");
                    }

                    List<PublicDevice> publicDevices = _dbContext.PublicDevices.Where(x => x.SysCode.StartsWith(currentMac + "-")).ToList();
                    foreach (PublicDevice d in publicDevices)
                    {
                        d.SysCode = d.SysCode.Replace(currentMac + "-", newMac + "-");
                    }

                    List<Device> devices = _dbContext.Devices.Where(x => x.Code.StartsWith(currentMac + "-")).ToList();
                    foreach (Device d in devices)
                    {
                        d.Code = d.Code.Replace(currentMac + "-", newMac + "-");
                    }

                    // Gprs must move to the new MAC as well, or Devices would no longer find the
                    // renamed device codes.
                    findGpr.Imei = newImei;
                    findGpr.Gprs = newMac;

                    // The history row keeps the old IMEI, with the time supplied by the client
                    // rather than the server clock.
                    _dbContext.GprsLogs.Add(new GprsLog
                    {
                        Id = CommonHelper.GetGUID(),
                        GprsId = findGpr.Id,
                        Time = cm.Time,
                        Imei = currentImei
                    });

                    _dbContext.UserLogs.Add(new UserLog
                    {
                        Id = CommonHelper.GetGUID(),
                        Type = "GRPS_Change",
                        Log = "GPRS " + cm.CurrentCode + " change to " + cm.NewCode,
                        User = userId,
                        Code = "",
                        Key = "",
                        Value = "",
                        Time = DateTime.Now
                    });

                    // One SaveChanges commits the code rewrites, the gateway update and both logs
                    // together. If it throws, the catch returns 500.0 and no MQTT message is sent.
                    _dbContext.SaveChanges();

                    //下发更改网关的消息，让其删除掉老的网关imei号
                    MQTTClient.GetInstance().Publish("/Client/RemoveGPRS/" + userId, currentImei, false);
                }
                else
                {
                    detailedMsg = "500.3";
                    throw new Exception("当前网关号不存在！");
                }
            }
            catch (Exception ex)
            {
                // Failure reports the detailed code in Result and the exception text in Message;
                // success below sets Result to 0.
                hrm.Success = false;
                hrm.Result = detailedMsg;
                hrm.Message = "更换网关失败！原因为：" + ex.Message;
                return hrm;
            }

            hrm.Success = true;
            hrm.Result = 0;
            hrm.Message = "更换网关成功！";
            return hrm;
        }
    }
}
