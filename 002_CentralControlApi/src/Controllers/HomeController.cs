/*
 * Serves electricity-usage totals for the calling user. Monthly returns the last 12 calendar
 * months and Daily the last 30 days, each list ordered from newest to oldest. Both actions read
 * the user ID from the request through CommonHelper and look the user up; if no user matches, they
 * return an empty list. Users with Role above 1 whose Allocation is not "all" only get totals over
 * their UserDevices entries that also appear in Alldeviceviews. Everyone else gets totals over
 * every DeviceElects row. Each period is half-open, with the start included and the end excluded,
 * so a reading on a boundary counts once.
 */
using static CentralControlApi.DTOs.CommonDTOs;
using static CentralControlApi.DTOs.HomeDTOs;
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
    public class HomeController : ControllerBase
    {
        /// <summary>
        /// Database context injected per controller instance; every query in both actions goes
        /// through it.
        /// </summary>
        private readonly MilerelDataContext _dbContext;

        public HomeController(MilerelDataContext dbContext)
        {
            _dbContext = dbContext;
        }


        [EnableCors("AllowAllDomain"), AuthenticationFilter, ExceptionFilter]
        [HttpGet]
        public List<MonthlyElectModel> Monthly()
        {
            List<MonthlyElectModel> list = new List<MonthlyElectModel>();
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            User user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            if (user != null)
            {
                // Truncates now to midnight on the first of the current month by formatting and
                // reparsing, so the first bucket is the current, still incomplete month.
                var month = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-01 00:00:00"));
                // Restricted users are those with Role greater than 1 and an Allocation other than
                // "all"; for example Role 2 with Allocation "all" still takes the unrestricted
                // branch below.
                if (user.Role > 1 && user.Allocation != "all")
                {
                    var query = from ud in _dbContext.UserDevices
                                join all in _dbContext.Alldeviceviews on ud.DevId equals all.DevId
                                where ud.UserId == userID
                                select all.DevId;
                    // Materialised once so the 12-month loop reuses the same device list; a device
                    // assigned twice in UserDevices appears twice and its readings are added
                    // twice.
                    var devIDs = query.ToList();
                    for (int i = 0; i < 12; i++)
                    {
                        double val = 0;
                        foreach (var devID in devIDs)
                        {
                            // One database query per device per month, so N assigned devices cost
                            // 12 times N queries; an empty device list leaves every month at 0.
                            val += _dbContext.DeviceElects.Where(de => de.DevId == devID && de.Time >= month && de.Time < month.AddMonths(1)).Select(de => de.ElectValue).Sum();
                        }
                        MonthlyElectModel model = new MonthlyElectModel()
                        {
                            ID = i,
                            Year = month.Year,
                            Month = month.Month,
                            Value = val
                        };
                        list.Add(model);
                        // Steps back one month: if the current month is March, ID 0 is March of
                        // this year and ID 11 is April of last year.
                        month = month.AddMonths(-1);
                    }
                }
                else
                {
                    for (int i = 0; i < 12; i++)
                    {
                        double val = _dbContext.DeviceElects.Where(de => de.Time >= month && de.Time < month.AddMonths(1)).Select(de => de.ElectValue).Sum();
                        MonthlyElectModel model = new MonthlyElectModel()
                        {
                            ID = i,
                            Year = month.Year,
                            Month = month.Month,
                            Value = val
                        };
                        list.Add(model);
                        month = month.AddMonths(-1);
                    }
                }
            }
            return list;
        }

        [EnableCors("AllowAllDomain"), AuthenticationFilter, ExceptionFilter]
        [HttpGet]
        public List<DailyElectModel> Daily()
        {
            List<DailyElectModel> list = new List<DailyElectModel>();
            string userID = CommonHelper.GetUserIDFromHttpRequest(Request);
            User user = _dbContext.Users.Where(x => x.Id.Equals(userID)).FirstOrDefault();
            if (user != null)
            {
                var now = DateTime.Now;
                now = Convert.ToDateTime(now.ToString("yyyy-MM-dd 00:00:00"));
                // Starts at yesterday's midnight, so today's partial readings are excluded; ID 0
                // is yesterday and ID 29 is 30 days ago.
                var day = now.AddDays(-1);
                if (user.Role > 1 && user.Allocation != "all")
                {
                    var query = from ud in _dbContext.UserDevices
                                join all in _dbContext.Alldeviceviews on ud.DevId equals all.DevId
                                where ud.UserId == userID
                                select all.DevId;
                    var devIDs = query.ToList();
                    for (int i = 0; i < 30; i++)
                    {
                        double val = 0;
                        foreach (var devID in devIDs)
                        {
                            // Same per-device summing as Monthly, here over one-day windows,
                            // giving 30 times N queries.
                            val += _dbContext.DeviceElects.Where(de => de.DevId == devID && de.Time >= day && de.Time < day.AddDays(1)).Select(de => de.ElectValue).Sum();
                        }
                        // Date carries the midnight start of the day and Day only its day of
                        // month, so Day values can repeat when the 30 days cross a month boundary,
                        // as the 1st of two months can.
                        DailyElectModel model = new DailyElectModel()
                        {
                            ID = i,
                            Date = day,
                            Day = day.Day,
                            Value = val
                        };
                        list.Add(model);
                        day = day.AddDays(-1);
                    }
                }
                else
                {
                    for (int i = 0; i < 30; i++)
                    {
                        // Unrestricted users sum every device's readings for the day in a single
                        // query.
                        double val = _dbContext.DeviceElects.Where(de => de.Time >= day && de.Time < day.AddDays(1)).Select(de => de.ElectValue).Sum();
                        DailyElectModel model = new DailyElectModel()
                        {
                            ID = i,
                            Date = day,
                            Day = day.Day,
                            Value = val
                        };
                        list.Add(model);
                        day = day.AddDays(-1);
                    }
                }
            }
            return list;
        }
    }
}
