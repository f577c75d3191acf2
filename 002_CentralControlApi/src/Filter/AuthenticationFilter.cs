/*
 * Guards API actions with an encrypted bearer credential. The Authorization header is
 * AES-decrypted through AesLib and split on semicolons into user name, password, client IP, Unix
 * timestamp and a refresh flag. A request passes only if the remote IP matches and either the
 * timestamp is within TimeoutMinutes with a non-empty name, or refresh is enabled and
 * MySqlHelper.UserCheck accepts the stored credentials. Any failure sets a JSON ErrorModel result
 * with status 401, 403 or 500, which stops the action from running.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using AESCore;
using System;
using CentralControlApi.Models.ExceptionModel;
using CentralControlApi.Models;
using Microsoft.AspNetCore.Mvc;
using MySql;
using System.Threading.Tasks;

namespace CentralControlApi.Filter
{
    /// <summary>
    /// API访问鉴权过滤器
    /// </summary>
    public class AuthenticationFilter : ActionFilterAttribute
    {
        /// <summary>
        /// 接口操作控制器
        /// </summary>
        /// <param name="context"></param>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.HttpContext.Request.Headers.ContainsKey("Authorization"))
            {
                // Replace removes every "Bearer " substring, and a header without that prefix
                // reaches decryption unchanged.
                string _auStr = context.HttpContext.Request.Headers["Authorization"];
                _auStr = _auStr.Replace("Bearer ", "");
                try
                {
                    string _untStr = AesLib.AESDEncrypt(_auStr);
                    string[] _unt = _untStr.Split(';');
                    // Fewer than five fields falls through to the "parse failed" 401, and fields
                    // after the fifth are ignored.
                    if (_unt.Length >= 5)
                    {
                        /***用户名,密码,IP地址,时间戳,自动刷新*/
                        string _uName = _unt[0];
                        string _uPass = _unt[1];
                        string _uIP = _unt[2];
                        string _uTimp = _unt[3];
                        string _uRf = _unt[4];
                        //判断IP是否发生变化
                        string _remoteIp = context.HttpContext.Connection.RemoteIpAddress.ToString();
                        // The IP stored in the credential must match the connection's address
                        // exactly as a string, so the same token is rejected from any other
                        // address.
                        if (!_remoteIp.Equals(_uIP)) throw new NoAuthorizeException("IP地址发生变化！");
                        //转换时间戳
                        if (long.TryParse(_uTimp, out long _timp))
                        {
                            // The timestamp counts seconds since the Unix epoch, and ToLocalTime
                            // treats the Unspecified-kind base as UTC before comparing with local
                            // Now; a token issued 150 minutes ago gives TotalMinutes of about 150,
                            // which is over the 120 limit.
                            DateTime startTime = new DateTime(1970, 1, 1);
                            DateTime result = startTime.AddSeconds(_timp).ToLocalTime();
                            TimeSpan t = new TimeSpan(System.DateTime.Now.Ticks - result.Ticks);
                            //是否超过一定时间
                            if (t.TotalMinutes > TimeoutMinutes)
                            {
                                // 判断是否自动刷新(自动刷新的前提是用户名密码不变)
                                if (_uRf.Equals("enable"))
                                {
                                    // Refresh needs the fifth field to equal "enable" exactly; if
                                    // UserCheck then rejects the name and password, the reply is
                                    // 403 rather than 401.
                                    if (MySqlHelper.UserCheck(_uName, _uPass))
                                    {
                                        //刷新凭证
                                        int _nowT = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1))
                                            .TotalSeconds;
                                        string _unt_new = AesLib.AESEncrypt(_uName + ";" + _uPass + ";" +
                                                                            _uIP + ";" + _nowT.ToString() +
                                                                            ";" + _uRf); //重新计算凭证
                                        // The renewed credential, identical except for a current
                                        // timestamp, goes back in the AuxToken cookie while this
                                        // request proceeds.
                                        context.HttpContext.Response.Cookies.Append("AuxToken", _unt_new);

                                        base.OnActionExecuting(context);
                                        return;
                                    }

                                    throw new ForbiddenException("密码已更改！");
                                }

                                throw new NoAuthorizeException("凭证已过期！");
                            }
                        }
                        else
                        {
                            // A non-numeric timestamp is reported as expired rather than as a
                            // parse failure.
                            throw new NoAuthorizeException("凭证已过期！");
                        }

                        // Reached only for unexpired credentials; an empty user name falls through
                        // to the parse-failure 401.
                        if (!string.IsNullOrEmpty(_uName))
                        {
                            base.OnActionExecuting(context);
                            return;
                        }
                    }

                    throw new NoAuthorizeException("凭证解析失败！");
                }
                catch (NoAuthorizeException _ex)
                {
                    //401 为凭证无效
                    context.HttpContext.Response.StatusCode = 401;
                    context.Result = new JsonResult(new ErrorModel("401", "凭证无效！请重新申请接口权限！原因为：" + _ex.Message));
                }
                catch (ForbiddenException _ex)
                {
                    //403 为资源不可用
                    context.HttpContext.Response.StatusCode = 403;
                    context.Result = new JsonResult(new ErrorModel("403", "禁止访问：访问被拒绝！原因为：" + _ex.Message));
                }
                catch (Exception _ex)
                {
                    //500 为内部服务器错误
                    context.HttpContext.Response.StatusCode = 500;
                    // Any other exception, including one thrown by AESDEncrypt, yields 500 with
                    // its message appended.
                    context.Result = new JsonResult(new ErrorModel("500", "发生未知错误！请联系管理员处理！" + _ex.Message));
                }
            }
            else
            {
                context.HttpContext.Response.StatusCode = 401;
                context.Result = new JsonResult(new ErrorModel("401", "获取接口权限失败！请重新申请接口权限！"));
            }
        }
        
        /// <summary>
        /// 接口操作执行完成后操作
        /// </summary>
        /// <param name="context"></param>
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
        }

        /// <summary>
        /// 结果执行，在执行对应action返回ActionResult后执行
        /// </summary>
        /// <param name="context"></param>
        /// <param name="next"></param>
        public override Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            return base.OnResultExecutionAsync(context, next);
        }

        /// <summary>
        /// Credential lifetime in minutes, compared against the timestamp's age; 120 gives two
        /// hours before refresh or rejection.
        /// </summary>
        readonly int TimeoutMinutes = 120;
    }
}
