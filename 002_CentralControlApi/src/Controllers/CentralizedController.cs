/*
 * Exposes HTTP endpoints that manage centralized-control records, their detail rows and their
 * device bindings, and that trigger a record by logging it and publishing an MQTT message. Every
 * action reads the caller's user id from the request through CommonHelper. Every action except
 * List passes the looked-up record to _isOwner, which admits accounts with Role 1 or lower and
 * otherwise only the record's Creator. Records are not physically removed: Delete sets Status to
 * "deleted", and List, Get and Active filter that status out. Batch actions keep going past
 * individual failures and collect the failed ids into a space-separated string for the message.
 */
using CentralControlApi.Client;
using static CentralControlApi.DTOs.CentralizedDTOs;
using static CentralControlApi.DTOs.CommonDTOs;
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
    /// <summary>
    /// Because the route ends in [action], each method is reached at
    /// api/Centralized/&lt;MethodName&gt;.
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class CentralizedController : ControllerBase
    {
        /// <summary>
        /// The injected database context; all queries and SaveChanges calls in the controller go
        /// through this one instance.
        /// </summary>
        private readonly MilerelDataContext _dbContext;

        public CentralizedController(MilerelDataContext dbContext)
        {
            _dbContext = dbContext;
        }


        /// <summary>
        /// 列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<Centralized> List()
        {
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            var user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            // An id with no matching user ends the request with an exception rather than an empty
            // list.
            if(user == null)
            {
                throw new Exception("当前账号不存在！");
            }
            // Same role rule as _isOwner: Role 0 or 1 sees every non-deleted record, and higher
            // roles see only the records they created.
            if(user.Role <= 1)
            {
                return _dbContext.Centralizeds.Where(x => x.Status != "deleted").ToList();
            }
            else
            {
                return _dbContext.Centralizeds.Where(x => x.Status != "deleted" && x.Creator.Equals(userID)).ToList();
            }
        }

        /// <summary>
        /// 查询集控已绑定的设备
        /// </summary>
        /// <param name="centralizedID"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<string> CurrentDevices(string centralizedID)
        {
            // The record is looked up by id alone. An unknown id yields null, which _isOwner
            // rejects, so a missing record and a foreign record both give an empty list rather
            // than an error.
            if (!_isOwner(_dbContext.Centralizeds.Where(x => x.Id == centralizedID).FirstOrDefault()))
            {
                return new List<string>();
            }
            // Only the device ids are returned from the binding rows, not the device entities
            // themselves.
            return _dbContext.CentralizedDevices.Where(cds => cds.CentralizedId == centralizedID)
                .Select(cds => cds.DevId)
                .ToList();
        }

        /// <summary>
        /// 获取单条信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public CentralizedViewModel Get(string id)
        {
            // A deleted record is handled the same way as a missing one.
            var c = _dbContext.Centralizeds
                .Where(x => x.Id.Equals(id) && x.Status != "deleted")
                .FirstOrDefault();
            if(c != null && _isOwner(c))
            {
                var cvm = new CentralizedViewModel();
                cvm.Id = c.Id;
                cvm.Name = c.Name;
                cvm.Remark = c.Remark;
                cvm.Status = c.Status;
                // Details are all detail rows carrying this CentralizedId, with no Status filter
                // applied to them.
                cvm.Details = _dbContext.CentralizedDetails
                    .Where(x => x.CentralizedId.Equals(id))
                    .ToArray();
                return cvm;
            }
            // Null covers not found, deleted and not owned alike, so callers cannot tell these
            // cases apart.
            return null;
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="csm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Save(CentralizedSaveModel csm)
        {
            var hrm = new HttpResultModel();
            // csm.Id decides between update and insert: a matching record is updated, and an id
            // with no match leads to the insert branch.
            var centralized = _dbContext.Centralizeds
                .Where(x => x.Id.Equals(csm.Id))
                .FirstOrDefault();
            // Ownership is checked only for existing records; creating a new record needs no
            // ownership.
            if (centralized != null && !_isOwner(centralized))
            {
                hrm.Message = "无权修改该集控！";
                return hrm;
            }
            if (centralized != null)
            {
                // Only Name and Remark change on update; Creator and Status keep their stored
                // values.
                centralized.Name = csm.Name;
                centralized.Remark = csm.Remark;
                _dbContext.SaveChanges();

                hrm.Success = true;
                // The update branch returns an object with an Id property, whereas the insert
                // branch returns the bare id string.
                hrm.Result = new { centralized.Id };
                hrm.Message = "更新集控信息成功！";
            }
            else
            {
                // A new GUID is generated here, so the id sent in csm is not reused for the new
                // row. The creator is the caller and Status starts as "valid".
                string centralID = CommonHelper.GetGUID();
                _dbContext.Centralizeds.Add(new Centralized
                {
                    Id = centralID,
                    Name = csm.Name,
                    Remark = csm.Remark,
                    Creator = CommonHelper.GetUserIDFromHttpRequest(Request),
                    Status = "valid",
                });
                _dbContext.SaveChanges();

                hrm.Success = true;
                hrm.Result = centralID;
                hrm.Message = "保存集控信息成功！";
            }
            return hrm;
        }

        /// <summary>
        /// 保存集控详情
        /// </summary>
        /// <param name="cda"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel SaveDetails(CentralizedDetail[] cda)
        {
            var hrm = new HttpResultModel();
            // A null or empty array skips the loop and still reports success.
            if (cda != null && cda.Length > 0)
            {
                foreach (var item in cda)
                {
                    // item.Id selects the stored row to update; no match means item is inserted as
                    // a new row.
                    var detail = _dbContext.CentralizedDetails
                        .Where(x => x.Id.Equals(item.Id))
                        .FirstOrDefault();
                    // Ownership is checked against the stored row's CentralizedId when one exists,
                    // otherwise against the CentralizedId sent in item. The first failure returns
                    // at once, but items before it are already committed, because each iteration
                    // calls SaveChanges.
                    if (!_isOwner(_dbContext.Centralizeds.Where(x => x.Id == (detail ?? item).CentralizedId).FirstOrDefault()))
                    {
                        hrm.Message = "无权修改该集控！";
                        return hrm;
                    }
                    if (detail == null)
                    {
                        // The client-sent Id is replaced with a fresh GUID before insert.
                        item.Id = CommonHelper.GetGUID();
                        _dbContext.CentralizedDetails.Add(item);
                        _dbContext.SaveChanges();
                    }
                    else
                    {
                        // Only Value, Status and Remark are copied, so this call cannot move an
                        // existing detail to another centralized record.
                        detail.Value = item.Value;
                        detail.Status = item.Status;
                        detail.Remark = item.Remark;
                        _dbContext.SaveChanges();
                    }
                }
            }
            hrm.Success = true;
            hrm.Result = "0";
            hrm.Message = "保存集控参数成功！";
            return hrm;
        }

        /// <summary>
        /// 删除集控
        /// </summary>
        /// <param name="cdm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Delete(CentralizedDeleteModel cdm)
        {
            var hrm = new HttpResultModel();
            // Only Type "delete" does any work; any other value returns the invalid-parameter
            // message without setting Success.
            string type = cdm.Type;
            switch (type)
            {
                case "delete":
                    if (cdm.CentralizedIds == null || cdm.CentralizedIds.Length < 1)
                    {
                        hrm.Message = "列表为空！";
                        break;
                    }

                    bool success = true;
                    string failID = "";
                    // Each record is saved as soon as it is marked, so owned records stay deleted
                    // even when others fail. Example: ids a and b where only a is owned gives a
                    // deleted, Success false, failID "b " and a message naming b.
                    foreach (var cid in cdm.CentralizedIds)
                    {
                        var c = _dbContext.Centralizeds
                            .Where(x => x.Id == cid)
                            .FirstOrDefault();
                        if (c != null && _isOwner(c))
                        {
                            // Soft delete: only Status changes, and the record's detail rows and
                            // device bindings are not touched.
                            c.Status = "deleted";
                            _dbContext.SaveChanges();
                        }
                        else
                        {
                            success = false;
                            failID = failID + cid.ToString() + " ";
                        }
                    }
                    hrm.Success = success;
                    if (!success)
                    {
                        hrm.Message = "id为 " + failID + "的集控删除失败！";
                        break;
                    }
                    hrm.Message = "删除成功！";
                    break;
                default:
                    hrm.Message = "参数无效！";
                    break;
            }
            return hrm;
        }


        /// <summary>
        /// 删除集控详情
        /// </summary>
        /// <param name="cddm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel DeleteDetail(CentralizedDetailDeleteModel cddm)
        {
            var hrm = new HttpResultModel();
            string type = cddm.Type;
            switch (type)
            {
                case "delete":
                    if (cddm.DetailIds == null || cddm.DetailIds.Length < 1)
                    {
                        hrm.Message = "列表为空！";
                        break;
                    }

                    bool success = true;
                    string failID = "";
                    foreach (var did in cddm.DetailIds)
                    {
                        var cd = _dbContext.CentralizedDetails
                            .Where(x => x.Id == did)
                            .FirstOrDefault();
                        // Ownership is taken from the parent centralized record of the stored
                        // detail; an unknown detail id counts as a failure.
                        if (cd != null && _isOwner(_dbContext.Centralizeds.Where(x => x.Id == cd.CentralizedId).FirstOrDefault()))
                        {
                            // Removals are only staged here and committed by the single
                            // SaveChanges after the loop. Failing ids therefore do not stop the
                            // owned ones from being removed.
                            _dbContext.CentralizedDetails.Remove(cd);
                        }
                        else
                        {
                            success = false;
                            failID = failID + did.ToString() + " ";
                        }
                    }
                    _dbContext.SaveChanges();
                    hrm.Success = success;
                    if (!success)
                    {
                        hrm.Message = "id为 " + failID + "的集控详情删除失败！";
                        break;
                    }
                    hrm.Message = "删除成功！";
                    break;
                default:
                    hrm.Message = "参数无效！";
                    break;
            }
            return hrm;
        }


        /// <summary>
        /// 将设备绑定集控
        /// </summary>
        /// <param name="cbm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Binding(CentralizedBindingModel cbm)
        {
            var hrm = new HttpResultModel();
            string[] devIDs = cbm.DevIDs;
            string centralizedID = cbm.CentralizedID;
            string type = cbm.Type;
            // The device list is checked first and the target record second; both checks return
            // before Type is examined.
            if (devIDs == null || devIDs.Length < 1)
            {
                hrm.Message = "设备列表为空！";
                return hrm;
            }

            bool success = true;
            string failID = "";

            var c = _dbContext.Centralizeds
                .Where(x => x.Id == centralizedID)
                .FirstOrDefault();
            // The centralized record must exist and be owned for both bind and unbind.
            if (c == null || !_isOwner(c))
            {
                hrm.Message = "集控选择有误！";
                return hrm;
            }

            switch (type)
            {
                case "bind":
                    foreach (var devID in devIDs)
                    {
                        var d = _dbContext.Devices
                            .Where(x => x.Id == devID)
                            .FirstOrDefault();
                        // An unknown device id counts as a failure, and the loop carries on with
                        // the remaining ids.
                        if (d == null)
                        {
                            success = false;
                            failID = failID + devID.ToString() + " ";
                            continue;
                        }
                        var cs = _dbContext.CentralizedDevices
                            .Where(x => x.DevId == devID && x.CentralizedId == centralizedID)
                            .FirstOrDefault();
                        // An existing binding for the same device and record is skipped and does
                        // not count as a failure, so repeating a bind call adds no duplicate rows.
                        if (cs != null)
                        {
                            continue;
                        }
                        // Each new binding gets its own GUID and is committed before the next
                        // device is processed.
                        _dbContext.CentralizedDevices.Add(new CentralizedDevice
                        {
                            Id = CommonHelper.GetGUID(),
                            CentralizedId = centralizedID,
                            DevId = devID,
                        });
                        _dbContext.SaveChanges();
                    }
                    hrm.Success = success;
                    if (!success)
                    {
                        hrm.Message = "id为 " + failID + "的设备绑定失败！";
                        break;
                    }
                    hrm.Message = "设备绑定集控成功！";
                    break;
                case "unbind":
                    foreach (var devID in devIDs)
                    {
                        // In unbind, a device with no binding to this record counts as a failure;
                        // the device table itself is not consulted.
                        var cs = _dbContext.CentralizedDevices
                            .Where(x => x.DevId == devID && x.CentralizedId == centralizedID)
                            .FirstOrDefault();
                        if (cs != null)
                        {
                            _dbContext.CentralizedDevices.Remove(cs);
                            _dbContext.SaveChanges();
                        }
                        else
                        {
                            success = false;
                            failID = failID + devID.ToString() + " ";
                        }
                    }
                    hrm.Success = success;
                    if (!success)
                    {
                        hrm.Message = "id为 " + failID + "的设备解除绑定失败！";
                        break;
                    }
                    hrm.Message = "设备解除绑定成功！";
                    break;
                default:
                    hrm.Message = "参数无效！";
                    break;
            }
            return hrm;
        }


        /// <summary>
        /// 触发集控
        /// </summary>
        /// <param name="cam"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Active(CentralizedActiveModel cam)
        {
            var hrm = new HttpResultModel();

            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            string userName = "用户不存在";
            var user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            if (user != null)
            {
                userName = user.Name;
            }

            string type = cam.Type;
            switch (type)
            {
                case "active":
                    if (cam.CentralizedIds == null || cam.CentralizedIds.Length < 1)
                    {
                        hrm.Message = "列表为空！";
                        break;
                    }

                    bool success = true;
                    string failID = "";

                    foreach (var sid in cam.CentralizedIds)
                    {
                        // Deleted or unowned records fail individually, and the others are logged
                        // and published one at a time.
                        var c = _dbContext.Centralizeds
                            .Where(x => x.Id == sid && x.Status != "deleted")
                            .FirstOrDefault();

                        if (c != null && _isOwner(c))
                        {
                            // Each trigger writes a ControlLog with Type "Centralized", the record
                            // id as Key, and empty device and value fields.
                            _dbContext.ControlLogs.Add(new ControlLog
                            {
                                Id = CommonHelper.GetGUID(),
                                DevId = "",
                                AccountId = userID,
                                Type = "Centralized",
                                Key = sid,
                                OldValue = "",
                                NewValue = "",
                                Time = DateTime.Now,
                            });
                            // The log is committed before publishing. The topic is
                            // "/Centralized/Active/WebApi-" plus the first five characters of a
                            // new GUID, so each message gets its own suffix. The payload joins the
                            // record id, the word active and the local time as yyyy-MM-dd HH:mm:ss
                            // with semicolons.
                            _dbContext.SaveChanges();

                            //集控触发  设备触发
                            MQTTClient.GetInstance().Publish("/Centralized/Active/WebApi-" + Guid.NewGuid().ToString().Substring(0, 5), sid + ";active;" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false);
                        }
                        else
                        {
                            // A failure here only records the id; the remaining records are still
                            // processed and published.
                            success = false;
                            failID = failID + sid.ToString() + " ";
                        }
                    }
                    hrm.Success = success;
                    if (!success)
                    {
                        hrm.Message = "id为 " + failID + "的集控触发失败！";
                        break;
                    }
                    hrm.Message = "触发成功！";
                    break;
                default:
                    hrm.Message = "参数无效！";
                    break;
            }
            return hrm;
        }

        /// <summary>
        /// 当前账号可否操作该集控：与List一致，Role不大于1的账号可操作全部，其他账号只可操作自己创建的集控
        /// </summary>
        private bool _isOwner(Centralized c)
        {
            // The caller is re-read from the request and the database on every call, so the batch
            // loops query Users once per item.
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            var user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            // Returns false for a null record or an unknown caller, which lets callers pass
            // FirstOrDefault results straight in.
            return c != null && user != null && (user.Role <= 1 || c.Creator == userID);
        }
    }
}
