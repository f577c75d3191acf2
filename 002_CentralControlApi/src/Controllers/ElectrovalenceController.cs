/*
 * Manages electricity price strategies and their hourly details. list and detail return whole
 * tables with no per-user filter. Rename changes a strategy's name. Save replaces every detail row
 * inside one transaction, and Delete removes a strategy together with the details linked to it by
 * ElectId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.ElectrovalenceDTOs;
using CentralControlApi.Filter;
using CentralControlApi.Helper;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using MySql;
using MySql.Models;

namespace CentralControlApi.Controllers
{
    /// <summary>
    /// 电价
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class ElectrovalenceController : ControllerBase
    {
        private readonly MilerelDataContext _dbContext;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbContext"></param>
        public ElectrovalenceController(MilerelDataContext dbContext)
        {
            _dbContext = dbContext;
        }

        #region electrovalence
        /// <summary>
        /// 获取电价列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<Electrovalence> list()
        {
            return _dbContext.Electrovalences.ToList();
        }

        /// <summary>
        /// 获取电价详情列表
        /// </summary>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<ElectrovalenceDetail> detail()
        {
            return _dbContext.ElectrovalenceDetails.ToList();
        }

        /// <summary>
        /// 修改电价策略名称
        /// </summary>
        /// <param name="rm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Rename(RenameModel rm)
        {
            // Only the found branch sets Success and Result; the not-found branch sets just
            // Message.
            var result = new HttpResultModel();

            var m = _dbContext.Electrovalences.Where(x => x.Id == rm.ID).FirstOrDefault();
            if (m != null)
            {
                m.Name = rm.Name;
                _dbContext.SaveChanges();

                result.Success = true;
                result.Result = new { id = m.Id };
                result.Message = "更新名称成功！";
            }
            else
            {
                result.Message = "更新失败！找不到对应的电价策略！";
            }
            return result;
        }

        /// <summary>
        /// 修改电价策略详情
        /// </summary>
        /// <param name="sm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Save(SaveModel sm)
        {
            var result = new HttpResultModel();
            try
            {
                // 删除与新增在同一事务中，新增失败时旧的详情不丢失
                using var transaction = _dbContext.Database.BeginTransaction();
                // Every detail row is deleted, whatever strategy it belongs to, not only rows for
                // one strategy.
                var eds = _dbContext.ElectrovalenceDetails.ToList();
                _dbContext.ElectrovalenceDetails.RemoveRange(eds);
                // Saved inside the transaction so the deletes reach the database before the
                // inserts.
                _dbContext.SaveChanges();

                // An empty Details list leaves the table empty once committed. Each new row takes
                // its ElectId as written below, not from the request.
                foreach (var detail in sm.Details)
                {
                    _dbContext.ElectrovalenceDetails.Add(new ElectrovalenceDetail
                    {
                        Id = CommonHelper.GetGUID(),
                        ElectId = "",
                        StHour = detail.StHour,
                        EtHour = detail.EtHour,
                        ElectValue = detail.ElectValue,
                    });
                }
                _dbContext.SaveChanges();
                // If anything throws before this line, disposing the uncommitted transaction rolls
                // it back, so the old details stay. The catch then returns the exception message
                // with Success left unset.
                transaction.Commit();

                result.Success = true;
                result.Message = "更新策略详情成功！";
                result.Result = 0;
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 删除电价
        /// </summary>
        /// <param name="dm"></param>
        /// <returns></returns>
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Delete(DeleteModel dm)
        {
            var result = new HttpResultModel();
            string eID = dm.ID;
            var ele = _dbContext.Electrovalences.Where(x => x.Id == eID).FirstOrDefault();
            if (ele != null)
            {
                // The details are removed and saved before the strategy itself, in two separate
                // saves with no transaction around them.
                var list = _dbContext.ElectrovalenceDetails.Where(x => x.ElectId.Equals(eID)).ToList();
                _dbContext.ElectrovalenceDetails.RemoveRange(list);
                _dbContext.SaveChanges();

                _dbContext.Electrovalences.Remove(ele);
                _dbContext.SaveChanges();
            }
            else
            {
                result.Success = false;
                result.Result = "Error 404";
                result.Message = "该策略不存在！";
                return result;
            }

            result.Success = true;
            // Result here is the string "0", while Save returns the number 0.
            result.Result = "0";
            result.Message = "删除电价策略成功！";
            return result;
        }
        #endregion
    }
}
