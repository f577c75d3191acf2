/*
 * Lets a user mark devices with a public type and lists devices together with that type. Edit
 * writes PublicDevices records: for each requested device it creates, retypes or deletes the
 * record. List reads those records back and joins them in memory with the devices visible to the
 * caller. A device with no record is reported as "normal", and Edit removes an existing record
 * when asked to set "normal", so both actions treat a missing record as "normal".
 */
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.PublicDTOs;
using CentralControlApi.Filter;
using CentralControlApi.Helper;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using MySql;
using MySql.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CentralControlApi.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class PublicController : ControllerBase
    {
        private readonly MilerelDataContext _dbContext;

        public PublicController(MilerelDataContext dbContext)
        {
            _dbContext = dbContext;
        }

        [EnableCors("AllowAllDomain"), AuthenticationFilter, ExceptionFilter]
        [HttpPost]
        public HttpResultModel Edit(PublicEditModel[] pems)
        {
            HttpResultModel result = new HttpResultModel();
            // 只可修改当前账号设备列表中的设备，与List一致
            var myDevIDs = new DevicesController(_dbContext) { ControllerContext = ControllerContext }.Get().Select(x => x.DevId).ToList();
            // myDevIDs comes from DevicesController.Get run with this request's ControllerContext;
            // IDs that match no device or are not in that list are skipped silently and the result
            // still reports success.
            foreach (PublicEditModel pem in pems)
            {
                var sysCode = pem.SysCode;
                var type = pem.Type;
                var ids = pem.IDs;
                foreach (var id in ids)
                {
                    var device = _dbContext.Devices.Where(x => x.Id.Equals(id)).FirstOrDefault();
                    if (device != null && myDevIDs.Contains(device.Id))
                    {
                        var model = _dbContext.PublicDevices.Where(x => x.DevId.Equals(device.Id)).FirstOrDefault();
                        if(model != null)
                        {
                            // Matching is exact and case sensitive; only an existing record is
                            // removed here, while the create branch below stores whatever type was
                            // sent, including "normal".
                            if(type.Equals("normal"))
                            {
                                _dbContext.Remove(model);
                            }
                            else
                            {
                                // Only Type changes on an existing record; its SysCode keeps the
                                // value from when it was created.
                                model.Type = type;
                            }
                        }
                        else
                        {
                            PublicDevice pdev = new PublicDevice
                            {
                                Id = CommonHelper.GetGUID(),
                                DevId = device.Id,
                                DevNum = device.Number,
                                SysCode = sysCode,
                                Type = type
                            };
                            _dbContext.PublicDevices.Add(pdev);
                        }
                        // Saved per device, so earlier devices stay committed if a later one
                        // throws.
                        _dbContext.SaveChanges();
                    }
                }
            }
            result.Success = true;
            result.Result = "";
            result.Message = "操作成功！";
            return result;
        }

        [EnableCors("AllowAllDomain"), AuthenticationFilter, ExceptionFilter]
        [HttpGet]
        public List<PublicDevsModel> List()
        {
            List<PublicDevsModel> list = new List<PublicDevsModel>();
            // Loads every public record once and filters in memory per device, avoiding a query
            // per row.
            var ps = _dbContext.PublicDevices.ToList();
            List<Alldeviceview> alls = new List<Alldeviceview>();
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            User user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            // With no matching user, alls stays empty and an empty list is returned.
            if(user != null)
            {
                if (user.Role > 1 && user.Allocation != "all")
                {
                    var query = from ud in _dbContext.UserDevices
                                join all in _dbContext.Alldeviceviews on ud.DevId equals all.DevId
                                where ud.UserId == userID
                                select all;
                    alls = query.ToList();
                }
                else
                {
                    alls = _dbContext.Alldeviceviews.ToList();
                }
            }
            foreach (var all in alls)
            {
                string dev_id = all.DevId;
                string dev_code = all.DevCode;
                // Sys joins Gprs, PortNum and SysNum with hyphens, so values 12, 3 and 7 become
                // "12-3-7".
                string dev_sys = all.Gprs + "-" + all.PortNum + "-" + all.SysNum;
                // If several records share a DevId, the first one found supplies the type.
                var p = ps.Where(x => x.DevId.Equals(dev_id)).FirstOrDefault();
                if (p != null)
                {
                    PublicDevsModel model = new PublicDevsModel
                    {
                        ID = dev_id,
                        Sys = dev_sys,
                        Code = dev_code,
                        Type = p.Type
                    };
                    list.Add(model);
                }
                else
                {
                    PublicDevsModel model = new PublicDevsModel
                    {
                        ID = dev_id,
                        Sys = dev_sys,
                        Code = dev_code,
                        Type = "normal"
                    };
                    list.Add(model);
                }
            }
            return list;
        }
    }
}
