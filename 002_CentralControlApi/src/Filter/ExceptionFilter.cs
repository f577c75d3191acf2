/*
 * Turns unhandled action exceptions into JSON ErrorModel replies. NoAuthorizeException becomes 401
 * with its own message, and any other exception becomes 500 with a fixed prefix plus its message.
 */
using CentralControlApi.Models;
using CentralControlApi.Models.ExceptionModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace CentralControlApi.Filter
{
    /// <summary>
    /// 异常过滤器
    /// </summary>
    public class ExceptionFilter : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            if (!context.ExceptionHandled)
            {
                if (context.Exception is NoAuthorizeException)
                {
                    context.HttpContext.Response.StatusCode = 401;
                    context.Result = new JsonResult(new ErrorModel("401", context.Exception.Message ?? "获取接口权限失败！请重新申请接口权限！"));
                }
                else
                {
                    context.HttpContext.Response.StatusCode = 500;
                    context.Result = new JsonResult(new ErrorModel("500", "请求发生错误！请联系管理员处理！" + context.Exception.Message));
                }
            }
            // This runs outside the check, so every exception reaching this filter ends up marked
            // handled, including ones already handled earlier.
            context.ExceptionHandled = true;
        }
    }
}
