/*
 * Serves user-account endpoints over MilerelDataContext: login, listing, creation, soft deletion,
 * editing, password changes, consumption totals and balance-warning thresholds. Login returns an
 * AES-encrypted token and also sets it as a cookie. Visibility between accounts rests on
 * UserParents, where ParentId holds the comma-terminated chain of ancestor IDs, so one prefix
 * match finds a whole subtree. List computes the accounts the caller may see, and the internal
 * _manages reuses it so Delete, Save and MStrEdit act only inside that set. All endpoints except
 * Login carry the authentication and exception filters and read the caller's ID through
 * CommonHelper.
 */
using CentralControlApi.DTOs;
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.UserDTOs;
using CentralControlApi.Filter;
using AESCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MySql;
using MySql.Models;
using Microsoft.AspNetCore.Cors;
using CentralControlApi.Helper;

namespace CentralControlApi.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class UserController : ControllerBase
    {
        private readonly MilerelDataContext _dbContext;

        public UserController(MilerelDataContext dbContext)
        {
            _dbContext = dbContext;
        }

        [HttpPost]
        public HttpResultModel Login(LoginModel lm)
        {
            HttpResultModel hrm = new HttpResultModel();
            string IP = HttpContext.Connection.RemoteIpAddress.ToString();
            // Only a Type of exactly "keep" gives "enable"; a null or any other value leaves
            // "disable".
            string LType = "disable";
            if (lm.Type != null)
            {
                if (lm.Type.Equals("keep"))
                {
                    LType = "enable";
                }
            }
            string Token = "";
            // Looks up by Code, the login name; no match gives the incorrect_username result.
            User u = _dbContext.Users.Where(x => x.Code.Equals(lm.UStr)).FirstOrDefault();
            if (u != null)
            {
                // Ordinal comparison with the stored value, so the client must send the same form
                // that is stored. MStrEdit's reset stores CommonHelper.MD5 of the code.
                if (u.Password.Equals(lm.MStr))
                {
                    // WebLogin must be exactly 1; a null or any other value refuses login even
                    // with a correct password.
                    if (u.WebLogin != null && u.WebLogin.Value == 1)
                    {
                        // Whole seconds since the Unix epoch in UTC; for example, 100 seconds
                        // after the epoch gives 100.
                        int TimeSign = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                        // The plaintext holds five fields split by semicolons: user ID, stored
                        // password, client IP, issue second and the keep flag. The token is both
                        // set as a cookie and returned in Result.
                        Token = AesLib.AESEncrypt(u.Id + ";" + u.Password + ";" + IP + ";" + TimeSign + ";" + LType);
                        HttpContext.Response.Cookies.Append("MilerelToken", Token);
                    }
                    else
                    {
                        hrm.Success = false;
                        hrm.Result = "401.not_allowed";
                        hrm.Message = "该用户无登录权限，请联系管理员！";
                        return hrm;
                    }
                }
                else
                {
                    hrm.Success = false;
                    hrm.Result = "500.incorrect_password";
                    hrm.Message = "密码错误，请重试！";
                    return hrm;
                }
            }
            else
            {
                hrm.Success = false;
                hrm.Result = "500.incorrect_username";
                hrm.Message = "帐号名错误，请重试！";
                return hrm;
            }
            hrm.Success = true;
            hrm.Result = new { ID = u.Id, Name = u.Name, Code = u.Code, Role = u.Role, Contact = u.Contact, Phone = u.Phone, Token = Token };
            hrm.Message = "验证成功！";
            return hrm;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public List<User> List()
        {
            List<User> Users = new List<User>();
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            User u = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            if (u != null)
            {
                // Negative roles count as 99. Roles 0 and 1 see every account with role above 1,
                // and all other roles see only their own subtree.
                int Role = u.Role < 0 ? 99 : u.Role;
                if(Role <= 1)
                {
                    // Status >= 0 excludes soft-deleted accounts, which Delete sets to -1.
                    Users = _dbContext.Users.Where(x => x.Role > 1 && x.Status >= 0).ToList();
                }
                else
                {
                    UserParent UP = _dbContext.UserParents.Where(x => x.UserId.Equals(userID)).FirstOrDefault();
                    // A non-admin with no UserParents row gets an empty list.
                    if(UP != null)
                    {
                        // Descendant chains start with the caller's chain plus its ID and a comma.
                        // For caller B with chain "A,", the prefix "A,B," matches a child's "A,B,"
                        // and a grandchild's "A,B,C,", but not B itself. The trailing comma keeps
                        // B from matching an ID that merely starts with B.
                        string ParentIDs = UP.ParentId + userID + ",";
                        var query = from u1 in _dbContext.Users
                                    join up in _dbContext.UserParents on u1.Id equals up.UserId
                                    where up.ParentId.StartsWith(ParentIDs) && u1.Status >= 0
                                    select u1;
                        Users = query.ToList();
                    }
                }
            }
            // Empty when the caller's ID has no Users row.
            return Users;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel New(SaveModel sm)
        {
            HttpResultModel hrm = new HttpResultModel();

            // The authenticated caller becomes the new user's parent.
            string parentID = CommonHelper.GetUserIDFromHttpRequest(Request);
            User uParent = _dbContext.Users.Where(x => x.Id.Equals(parentID)).FirstOrDefault();
            string ParentIDs = "";
            if (uParent == null)
            {
                hrm.Success = false;
                hrm.Result = "Error 500";
                hrm.Message = "当前账号不存在！";
                return hrm;
            }
            else
            {
                UserParent UPParent = _dbContext.UserParents.Where(x => x.UserId.Equals(parentID)).FirstOrDefault();
                if (UPParent != null)
                {
                    // A creator without a UserParents row leaves the prefix empty, so the child's
                    // chain is just the creator's ID and a comma.
                    ParentIDs += UPParent.ParentId;
                }
            }

            // Deleted accounts have a rewritten Code, so their old login name no longer counts as
            // taken here.
            User u = _dbContext.Users.Where(x => x.Code.Equals(sm.Code)).FirstOrDefault();
            string UserID = CommonHelper.GetGUID();
            if (u == null)
            {
                _dbContext.Users.Add(new User()
                {
                    Id = UserID,
                    Code = sm.Code,
                    Role = sm.Role < 2 ? 99 : (int)sm.Role,
                    Password = sm.MStr,
                    Name = sm.Name,
                    CreateTime = DateTime.Now,
                    Status = 1,
                    UpdateTime = DateTime.Now,
                    Contact = sm.Contact,
                    Phone = sm.Phone,
                    Allocation = sm.Allocation,
                    WebLogin = sm.WebLogin,
                    PrePay = sm.PrePay,
                    Charging = sm.Charging,
                    Remark = sm.Remark,
                    Balance = sm.Balance
                });
                _dbContext.UserParents.Add(new UserParent()
                {
                    Id = CommonHelper.GetGUID(),
                    UserId = UserID,
                    ParentId = ParentIDs + parentID + ","
                });
                // Both rows go out in one SaveChanges, so a user is never saved without its parent
                // chain.
                _dbContext.SaveChanges();
            }
            else
            {
                hrm.Success = false;
                hrm.Result = "Error 500";
                hrm.Message = "该用户已存在！";
                return hrm;
            }

            hrm.Success = true;
            hrm.Result = UserID;
            hrm.Message = "保存成功！";
            return hrm;
        }
        
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Delete(DeleteModel dm)
        {
            HttpResultModel hrm = new HttpResultModel();

            string UserID = CommonHelper.GetUserIDFromHttpRequest(Request);
            // An ID outside the caller's visible set gets the same 404 as one that does not exist.
            User u = _manages(dm.ID) ? _dbContext.Users.Where(x => x.Id.Equals(dm.ID)).FirstOrDefault() : null;
            if (u != null)
            {
                // A soft delete: the row stays, and Status -1 hides it from List. Rewriting Code
                // frees the login name for New and records the operator's ID.
                u.Code = "[deleted]" + u.Code + "[operator:" + UserID + "]";
                u.Status = -1;
                u.UpdateTime = DateTime.Now;
                _dbContext.SaveChanges();
            }
            else
            {
                hrm.Success = false;
                hrm.Result = "Error 404";
                hrm.Message = "该用户不存在！";
                return hrm;
            }

            hrm.Success = true;
            hrm.Result = dm.ID;
            hrm.Message = "删除用户成功！";
            return hrm;
        }
        
        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel Save(SaveModel sm)
        {
            HttpResultModel hrm = new HttpResultModel();

            // Same visibility gate as Delete; Code and Password are never changed here.
            User u = _manages(sm.ID) ? _dbContext.Users.Where(x => x.Id.Equals(sm.ID)).FirstOrDefault() : null;
            if (u != null)
            {
                u.Name = sm.Name;
                // A requested role below 2 is ignored and the current role is kept, matching New's
                // refusal to grant roles 0 and 1.
                if (sm.Role >= 2)
                {
                    u.Role = (int)sm.Role;
                }
                u.UpdateTime = DateTime.Now;
                u.Contact = sm.Contact;
                u.Phone = sm.Phone;
                u.Allocation = sm.Allocation;
                u.WebLogin = sm.WebLogin;
                u.PrePay = sm.PrePay;
                u.Charging = sm.Charging;
                u.Remark = sm.Remark;
                u.Balance = sm.Balance;
                _dbContext.SaveChanges();
            }
            else
            {
                hrm.Success = false;
                hrm.Result = "Error 404";
                hrm.Message = "该用户不存在！";
                return hrm;
            }

            hrm.Success = true;
            hrm.Result = sm.ID;
            hrm.Message = "保存成功！";
            return hrm;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel MStrEdit(PWModel pwm)
        {
            HttpResultModel hrm = new HttpResultModel();

            // The caller's own account is allowed separately, because List never includes the
            // caller.
            bool own = pwm.UID == CommonHelper.GetUserIDFromHttpRequest(Request);
            User u = own || _manages(pwm.UID) ? _dbContext.Users.Where(x => x.Id.Equals(pwm.UID)).FirstOrDefault() : null;
            if (u != null)
            {
                // A Type other than "reset" or "update" changes nothing, yet SaveChanges runs and
                // success is still returned.
                if (pwm.Type.Equals("reset"))
                {
                    u.Password = CommonHelper.MD5(u.Code);
                }
                else if (pwm.Type.Equals("update"))
                {
                    u.Password = pwm.MStr;
                }
                _dbContext.SaveChanges();
            }
            else
            {
                hrm.Success = false;
                hrm.Result = "Error 404";
                hrm.Message = "该用户不存在！";
                return hrm;
            }

            hrm.Success = true;
            hrm.Result = 0;
            hrm.Message = "保存成功！";
            return hrm;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public double Consumption(string id, string st, string et)
        {
            // Parsed with the server's current culture; the range is half-open, so readings at
            // exactly et are excluded.
            DateTime startTime = Convert.ToDateTime(st);
            DateTime endTime = Convert.ToDateTime(et);

            User user = _dbContext.Users.Where(x => x.Id.Equals(id)).FirstOrDefault();
            if (user == null)
            {
                return 0;
            }
            var elects = _dbContext.DeviceElects.Where(de => de.Time >= startTime && de.Time < endTime);
            // Roles 0 and 1, or Allocation "all", sum over every device; other users count only
            // the devices linked to them in UserDevices.
            if (user.Role > 1 && user.Allocation != "all")
            {
                // Left as a query, so the Contains filter is composed into the same database query
                // rather than loaded first.
                var devIDs = _dbContext.UserDevices.Where(ud => ud.UserId == id).Select(ud => ud.DevId);
                elects = elects.Where(de => devIDs.Contains(de.DevId));
            }
            return elects.Select(de => de.ElectValue).Sum();
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpGet]
        public double BalanceWarn(string id)
        {
            // Fallback order: the user's own row, then the "default_balance" row, then 100.
            double balance_warn = 100d;
            var bwitem = _dbContext.BalanceWarns.Where(x => x.UserId.Equals(id)).FirstOrDefault();
            if (bwitem != null)
            {
                balance_warn = bwitem.Value;
            }
            else
            {
                var dbitem = _dbContext.BalanceWarns.Where(x => x.UserId.Equals("default_balance")).FirstOrDefault();
                if (dbitem != null)
                {
                    balance_warn = dbitem.Value;
                }
            }

            return balance_warn;
        }

        [EnableCors("AllowAllDomain")]
        [AuthenticationFilter]
        [ExceptionFilter]
        [HttpPost]
        public HttpResultModel SetBalanceWarn(SaveWarnModel swm)
        {
            HttpResultModel hrm = new HttpResultModel();

            // An upsert keyed by UserId; passing "default_balance" as ID sets the shared default
            // that BalanceWarn falls back on.
            var bwitem = _dbContext.BalanceWarns.Where(x => x.UserId.Equals(swm.ID)).FirstOrDefault();
            if (bwitem != null)
            {
                bwitem.Value = swm.Value;
            }
            else
            {
                _dbContext.BalanceWarns.Add(new BalanceWarn() { Id = CommonHelper.GetGUID(), UserId = swm.ID, Value = swm.Value });
            }
            _dbContext.SaveChanges();

            hrm.Success = true;
            hrm.Result = 0;
            hrm.Message = "保存成功！";
            return hrm;
        }

        /// <summary>
        /// 该账号是否在当前账号可管理的账号列表(List)中；设备分配也用它
        /// </summary>
        internal bool _manages(string id)
        {
            // Runs the full List query on each call, so the check reflects the caller's tree at
            // that moment and never includes the caller's own ID.
            return List().Any(x => x.Id == id);
        }
    }
}
