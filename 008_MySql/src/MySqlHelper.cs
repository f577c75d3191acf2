/*
 * Static data-access helpers over an Entity Framework Core context (AuxDataContext) for a
 * hierarchy of gateways, ports, DTU systems and devices, plus users, electricity readings and
 * logs, tariffs, centralized controls and schedules. A gateway is a Gprs row keyed by IMEI, and
 * each device hangs below a system, a port and a gateway. Every method opens its own context in a
 * using block, queries it, calls SaveChanges for writes and disposes it, so calls share no state
 * and returned entities outlive the context that loaded them. Registration runs top-down: SaveGPRS
 * creates or updates a gateway, then SaveDevices finds it by its Gprs value and fills in the
 * missing port, system and device below it; DeleteGPRS removes the same chain bottom-up. Methods
 * with a try block rethrow what they catch, except UpdateDevStatus, which returns false.
 */
using Microsoft.EntityFrameworkCore;
using MySql.Models;
using System;
using System.Collections.Generic;
using System.Linq;
namespace MySql
{
    /// <summary>
    /// Holds no fields, so each static method can be called independently and in any order.
    /// </summary>
    public class MySqlHelper
    {
        /// <summary>
        /// The "N" format yields 32 hex digits with no hyphens, and this string is the primary key
        /// given to every row this class inserts.
        /// </summary>
        public static string GetGUID()
        {
            return Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Returns true when some user's Code equals account and whose stored Password equals
        /// password; the comparison is done in the database query, not in memory.
        /// </summary>
        public static bool LoginCheck(string account, string password)
        {
            using (var db = new AuxDataContext())
            {
                try
                {
                    // FirstOrDefault serves only as an existence test, so several matching rows
                    // still give true.
                    if (db.Users.Where(x => x.Code.Equals(account) && x.Password.Equals(password)).FirstOrDefault() != null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A database error propagates to the caller; false is returned only when the
                    // query ran and matched nothing.
                    throw ex;
                }
            }
            return false;
        }
        /// <summary>
        /// Same check as LoginCheck, but it matches the user's primary key Id instead of the login
        /// Code.
        /// </summary>
        public static bool UserCheck(string id, string password)
        {
            using (var db = new AuxDataContext())
            {
                try
                {
                    if (db.Users.Where(x => x.Id.Equals(id) && x.Password.Equals(password)).FirstOrDefault() != null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return false;
        }
        /// <summary>
        /// 测试方法
        /// </summary>
        public static void Test()
        {
            // Links every device to both user ids "0" and "1" and commits all links in one save;
            // running it again adds another pair per device, since nothing checks for links that
            // already exist.
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // ToList loads all devices before any UserDevice is added, so the query is
                    // complete before new entities are tracked.
                    foreach (Device item in db.Devices.ToList())
                    {
                        db.UserDevices.Add(new UserDevice()
                        {
                            Id = GetGUID(),
                            DevId = item.Id,
                            UserId = "0"
                        });
                        db.UserDevices.Add(new UserDevice()
                        {
                            Id = GetGUID(),
                            DevId = item.Id,
                            UserId = "1"
                        });
                    }
                    // A single SaveChanges writes all the links, so an error here leaves none of
                    // them saved.
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Inserts or updates a gateway keyed by IMEI: an existing row gets the new name and Gprs
        /// value, otherwise a new row with a fresh GUID is added.
        /// </summary>
        public static void SaveGPRS(string imei, string gprs, string name)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // If several gateways share an IMEI, only the first one returned is updated.
                    Gpr g = db.Gprs.Where(x => x.Imei.Equals(imei)).FirstOrDefault();
                    if (g != null)
                    {
                        // The entity is tracked by this context, so setting its properties is
                        // enough for SaveChanges to write an UPDATE.
                        g.Name = name;
                        g.Gprs = gprs;
                    }
                    else
                    {
                        db.Gprs.Add(new Gpr()
                        {
                            Id = GetGUID(),
                            Gprs = gprs,
                            Imei = imei,
                            Name = name
                        });
                    }
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Registers a device under the gateway whose Gprs column equals gprs, creating the port,
        /// system and device levels that are missing. Example: code "A", gprs "X", port 2, sys 1,
        /// number 5 yields Port "COM-2", DtuSystem "System-1" and Device "Device-5" under gateway
        /// X. Nothing happens when a device with this code already exists or when no gateway
        /// matches gprs.
        /// </summary>
        public static void SaveDevices(string code, string gprs, int port, int sys, int number)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // The device code acts as the registration key; an existing device is left in
                    // place and its position is not updated.
                    Device dev = db.Devices.Where(x => x.Code.Equals(code)).FirstOrDefault();
                    if (dev == null)
                    {
                        // The gateway is matched by its Gprs value, not by IMEI, so SaveGPRS must
                        // have stored that value first.
                        Gpr tmp_gprs = db.Gprs.Where(x => x.Gprs.Equals(gprs)).FirstOrDefault();
                        if (tmp_gprs != null)
                        {
                            // A port is identified by its gateway plus its port number.
                            Port tmp_port = db.Ports.Where(x => x.GprsId.Equals(tmp_gprs.Id) && x.Number.Equals(port)).FirstOrDefault();
                            if (tmp_port == null)
                            {
                                tmp_port = new Port()
                                {
                                    GprsId = tmp_gprs.Id,
                                    Name = "COM-" + port.ToString(),
                                    Id = GetGUID(),
                                    Number = port
                                };
                                db.Ports.Add(tmp_port);
                                // Each level is committed as soon as it is created, so a failure
                                // at a lower level leaves the higher levels already saved.
                                db.SaveChanges();
                            }
                            // A system is identified by its port plus its system number, using the
                            // port Id that was found or just created.
                            DtuSystem tmp_sys = db.DtuSystems.Where(x => x.PortId.Equals(tmp_port.Id) && x.Number.Equals(sys)).FirstOrDefault();
                            if (tmp_sys == null)
                            {
                                tmp_sys = new DtuSystem()
                                {
                                    PortId = tmp_port.Id,
                                    Name = "System-" + sys.ToString(),
                                    Id = GetGUID(),
                                    Number = sys
                                };
                                db.DtuSystems.Add(tmp_sys);
                                db.SaveChanges();
                            }

                            // The device slot is identified by system plus number; if a device
                            // with a different code already occupies it, no device is created and
                            // this code is not recorded.
                            Device devInstance = db.Devices.Where(x => x.SysId.Equals(tmp_sys.Id) && x.Number.Equals(number)).FirstOrDefault();
                            if (devInstance == null)
                            {
                                devInstance = new Device()
                                {
                                    SysId = tmp_sys.Id,
                                    Code = code,
                                    Name = "Device-" + number.ToString(),
                                    Id = GetGUID(),
                                    Number = number
                                };
                                db.Devices.Add(devInstance);
                                db.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns true when a device with this code exists, whether or not its status changed, and
        /// false when it is missing or any exception occurs.
        /// </summary>
        public static bool UpdateDevStatus(string code, string status)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    Device dev = db.Devices.Where(x => x.Code.Equals(code)).FirstOrDefault();
                    if (dev != null)
                    {
                        // SaveChanges runs only when the status differs, so a repeated identical
                        // status causes no write.
                        if (dev.Status != status)
                        {
                            dev.Status = status;
                            db.SaveChanges();
                        }
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    // Unlike the other methods, failures are swallowed and reported only as false.
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns (DevId, DevCode) pairs from the device view for one IMEI: Item1 is the device
        /// primary key and Item2 its code; the list is empty when nothing matches.
        /// </summary>
        public static List<Tuple<string, string>> GetDeviceCodesByImei(string imei)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    return db.Alldeviceviews.Where(all => all.Imei == imei)
                        .Select(all => new Tuple<string, string>(all.DevId, all.DevCode)).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns the full device-view rows for an IMEI, or an empty list.
        /// </summary>
        public static List<Alldeviceview> GetDevicesByImei(string imei)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    return db.Alldeviceviews.Where(x => x.Imei.Equals(imei)).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Orders the device's readings by Time descending and takes the first, giving the newest
        /// reading or null when the device has none.
        /// </summary>
        public static DeviceElect GetLatestElectData(string devID)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    return db.DeviceElects.Where(x => x.DevId.Equals(devID)).OrderByDescending(x => x.Time).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns the code of every device with no filtering.
        /// </summary>
        public static List<string> GetDeviceIDsTest()
        {
            using (var db = new AuxDataContext())
            {
                try
                {
                    return (from device in db.Devices select device.Code).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns an empty list when the user id is unknown.
        /// </summary>
        public static List<string> GetDevCodesByUserId(string uID)
        {
            List<string> backIDs = new List<string>();
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    User user = db.Users.Where(x => x.Id.Equals(uID)).FirstOrDefault();
                    if (user != null)
                    {
                        // A user with Allocation "all" or a Role of 1 or lower sees every device;
                        // for example Role 0 gets all codes, while Role 2 with another allocation
                        // gets only linked devices. Allocation is read in memory, so a null value
                        // raises an exception that the catch rethrows.
                        if (user.Allocation.Equals("all") || user.Role <= 1)
                        {
                            backIDs = (from device in db.Devices select device.Code).ToList();
                        }
                        else
                        {
                            // The join through UserDevices returns one code per link, so a device
                            // linked twice to the same user appears twice.
                            backIDs = (from device in db.Devices
                                       join user_dev in db.UserDevices on device.Id equals user_dev.DevId
                                       where user_dev.UserId == uID
                                       select device.Code).ToList();
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return backIDs;
        }
        /// <summary>
        /// Returns the DevNum values of rows in system sysCode whose Type is "public".
        /// </summary>
        public static List<int> GetPublicDevIDs(string sysCode)
        {
            using (var db = new AuxDataContext())
            {
                try
                {
                    return db.PublicDevices.Where(pds => pds.SysCode == sysCode && pds.Type.Equals("public")).Select(pds => pds.DevNum).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Same query as GetPublicDevIDs, but selects rows whose Type is "invalid".
        /// </summary>
        public static List<int> GetInvalidDevIDs(string sysCode)
        {
            using (var db = new AuxDataContext())
            {
                try
                {
                    return db.PublicDevices.Where(pds => pds.SysCode == sysCode && pds.Type.Equals("invalid")).Select(pds => pds.DevNum).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Looks up the gateway whose Gprs column equals mac and returns its IMEI, or null when
        /// none matches.
        /// </summary>
        public static string GetImeiByMac(string mac)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    return db.Gprs.Where(g => g.Gprs == mac).Select(g => g.Imei)
                        .FirstOrDefault();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        //用设备ID列表查找字典：以IMEI为键，以设备编号列表为值
        public static Dictionary<string, List<string>> GetImeiDictByDevIDs(List<string> ids)
        {
            // Input ids are device primary keys, while the lists collect device codes; an id with
            // no view row is skipped, and each id costs one query. Example: ids d1 and d2 on IMEI
            // "I1" with codes "c1" and "c2" give {"I1": ["c1", "c2"]}.
            Dictionary<string, List<string>> dicImeiDevIDs = new Dictionary<string, List<string>>();
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    foreach (var id in ids)
                    {
                        var device = db.Alldeviceviews.Where(x => x.DevId.Equals(id)).FirstOrDefault();
                        if (device != null)
                        {
                            string imei = device.Imei;
                            string code = device.DevCode;
                            // A list is created the first time an IMEI is seen, so later devices
                            // on the same gateway append to it.
                            if (!dicImeiDevIDs.ContainsKey(imei))
                            {
                                dicImeiDevIDs.Add(imei, new List<string>());
                            }
                            // Lists are not deduplicated, so an id repeated in the input adds its
                            // code twice.
                            dicImeiDevIDs[imei].Add(code);//注意区分设备表中的主键和设备编号
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return dicImeiDevIDs;
        }
        /// <summary>
        /// Always inserts a new reading and never overwrites one, which is why GetLatestElectData
        /// picks the newest row by Time.
        /// </summary>
        public static void SaveLatestElect(string devID, DateTime dt, double value)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    db.DeviceElects.Add(new DeviceElect()
                    {
                        Id = GetGUID(),
                        DevId = devID,
                        Time = dt,
                        ElectValue = value
                    });
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Item1 is the device id, Item2 the time and Item3 the value; all rows are written in one
        /// SaveChanges, so any failure saves none of them.
        /// </summary>
        public static void SaveLatestElects(List<Tuple<string, DateTime, double>> datas)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    foreach (Tuple<string, DateTime, double> data in datas)
                    {
                        db.DeviceElects.Add(new DeviceElect()
                        {
                            Id = GetGUID(),
                            DevId = data.Item1,
                            Time = data.Item2,
                            ElectValue = data.Item3
                        });
                    }
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Keys are device codes; each code gets its single log row's Time set to the given value,
        /// with a row created when missing. Codes absent from the device view are skipped, and all
        /// changes are committed in one save.
        /// </summary>
        public static void SaveElectLogs(Dictionary<string, DateTime> datas)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    foreach (KeyValuePair<string, DateTime> data in datas)
                    {
                        // Only the first log row per code is updated, so the table is treated as
                        // one row per device.
                        var log = db.DeviceElectLogs.Where(x => x.DevCode == data.Key).FirstOrDefault();
                        if (log != null)
                        {
                            log.Time = data.Value;
                        }
                        else
                        {
                            // The dictionary holds only codes, so the view supplies the DevId
                            // needed for the new log row.
                            var device = db.Alldeviceviews.Where(x => x.DevCode.Equals(data.Key)).FirstOrDefault();
                            if (device != null)
                            {
                                db.DeviceElectLogs.Add(new DeviceElectLog()
                                {
                                    Id = GetGUID(),
                                    DevId = device.DevId,
                                    DevCode = device.DevCode,
                                    Time = data.Value
                                });
                            }
                        }
                    }
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Returns the view row whose DevId matches, or null.
        /// </summary>
        public static Alldeviceview GetDevDetail(string devID)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    return db.Alldeviceviews.Where(x => x.DevId.Equals(devID)).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Follows device to UserDevices to Users and returns a linked user with Charging equal to
        /// 1 and Status above 0, or null. The query has no ordering, so when several users qualify,
        /// which one comes back is not fixed. Exceptions propagate directly because there is no try
        /// block.
        /// </summary>
        public static User GetChargingUser(string code)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                return (from device in db.Devices
                        join user_dev in db.UserDevices on device.Id equals user_dev.DevId
                        join user in db.Users on user_dev.UserId equals user.Id
                        where device.Code == code && user.Charging == 1 && user.Status > 0
                        select user).FirstOrDefault();
            }
        }
        /// <summary>
        /// Returns null for an unknown code; otherwise returns a summary whose Group is the name of
        /// the first group the device belongs to, or null when it is in no group.
        /// </summary>
        public static DevMessage GetDevMessage(string code)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                Alldeviceview device = db.Alldeviceviews.Where(x => x.DevCode == code).FirstOrDefault();
                if (device == null)
                {
                    return null;
                }
                string group = (from gd in db.GroupDevices
                                join g in db.Groups on gd.GroupId equals g.Id
                                where gd.DevId == device.DevId
                                select g.Name).FirstOrDefault();
                return new DevMessage() { ID = device.DevId, Name = device.DevName, Group = group, Imei = device.Imei };
            }
        }
        /// <summary>
        /// ID holds the device primary key from the view, not the device code.
        /// </summary>
        public class DevMessage
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public string Group { get; set; }
            public string Imei { get; set; }
        }
        /// <summary>
        /// One time span from St to Et together with the IMEI in effect during it, as built by
        /// GetImeiLogs.
        /// </summary>
        public class ImeiLog
        {
            public DateTime St { get; set; }
            public DateTime Et { get; set; }
            public string Imei { get; set; }
        }
        /// <summary>
        /// Splits the range from st to et into consecutive spans using the gateway's GprsLogs at or
        /// after st. Each log closes the open span one second before its Time, labelled with that
        /// log's Imei, and time left after the last log gets a span labelled with the requested
        /// imei. Example: st 10:00, et 12:00, logs at 10:30 (A) and 11:00 (B) give 10:00–10:29:59
        /// A, 10:30–10:59:59 B and 11:00–12:00 imei. An unknown IMEI returns an empty list.
        /// </summary>
        public static List<ImeiLog> GetImeiLogs(string imei, DateTime st, DateTime et)
        {
            List<ImeiLog> imeiLogs = new List<ImeiLog>();
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    Gpr gpr = db.Gprs.Where(x => x.Imei.Equals(imei)).FirstOrDefault();
                    if (gpr != null)
                    {
                        string gprs_id = gpr.Id;
                        // Ascending order is required so each span starts where the previous one
                        // ended.
                        List<GprsLog> gLogs = db.GprsLogs.Where(x => x.GprsId.Equals(gprs_id) && x.Time >= st).OrderBy(x => x.Time).ToList();
                        DateTime it = st;
                        if (gLogs.Count > 0)
                        {
                            foreach (GprsLog gl in gLogs)
                            {
                                // The first log at or after et closes the final span at et;
                                // setting it to et suppresses the tail span, and break ignores
                                // later logs.
                                if (gl.Time >= et)
                                {
                                    imeiLogs.Add(new ImeiLog()
                                    {
                                        St = it,
                                        Et = et,
                                        Imei = gl.Imei
                                    });
                                    it = et;
                                    break;
                                }
                                else
                                {
                                    // A log whose Time equals the current start, such as one
                                    // exactly at st, produces a span whose Et is one second before
                                    // its St.
                                    imeiLogs.Add(new ImeiLog()
                                    {
                                        St = it,
                                        Et = gl.Time.AddSeconds(-1),
                                        Imei = gl.Imei
                                    });
                                    it = gl.Time;
                                }
                            }

                            // Covers time after the last log before et, labelled with the
                            // requested IMEI.
                            if (it < et)
                            {
                                imeiLogs.Add(new ImeiLog()
                                {
                                    St = it,
                                    Et = et,
                                    Imei = imei
                                });
                            }
                        }
                        else
                        {
                            // With no logs since st, the whole range is a single span for this
                            // IMEI.
                            imeiLogs.Add(new ImeiLog() { St = st, Et = et, Imei = imei });
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return imeiLogs;
        }
        /// <summary>
        /// Deletes a gateway and everything beneath it, walking ports, systems and devices and
        /// removing each device's rows in seven dependent tables before the devices, systems, ports
        /// and gateway. All removals are only staged until the single SaveChanges, so the whole
        /// tree is deleted in one call. An unknown IMEI throws.
        /// </summary>
        public static void DeleteGPRS(string imei)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    Gpr gprs = db.Gprs.Where(x => x.Imei.Equals(imei)).FirstOrDefault();
                    if (gprs != null)
                    {
                        var ports = db.Ports.Where(x => x.GprsId.Equals(gprs.Id)).ToList();
                        foreach (Port port in ports)
                        {
                            var systems = db.DtuSystems.Where(x => x.PortId.Equals(port.Id)).ToList();
                            foreach (DtuSystem system in systems)
                            {
                                var devs = db.Devices.Where(x => x.SysId.Equals(system.Id)).ToList();
                                foreach (Device dev in devs)
                                {
                                    string devID = dev.Id;
                                    // Dependent rows are keyed by the device primary key, so each
                                    // device's Id is used for all seven lookups.
                                    var cds = db.CentralizedDevices.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.CentralizedDevices.RemoveRange(cds);

                                    var elects = db.DeviceElects.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.DeviceElects.RemoveRange(elects);

                                    var logs = db.DeviceElectLogs.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.DeviceElectLogs.RemoveRange(logs);

                                    var gds = db.GroupDevices.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.GroupDevices.RemoveRange(gds);

                                    var pds = db.PublicDevices.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.PublicDevices.RemoveRange(pds);

                                    var sds = db.ScheduleDevices.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.ScheduleDevices.RemoveRange(sds);

                                    var uds = db.UserDevices.Where(x => x.DevId.Equals(devID)).ToList();
                                    db.UserDevices.RemoveRange(uds);
                                }
                                if (devs.Count > 0)
                                {
                                    db.Devices.RemoveRange(devs);
                                }
                            }
                            if (systems.Count > 0)
                            {
                                db.DtuSystems.RemoveRange(systems);
                            }
                        }
                        if (ports.Count > 0)
                        {
                            db.Ports.RemoveRange(ports);
                        }
                        db.Gprs.Remove(gprs);
                        // Nothing is deleted from the database until this call; an exception
                        // before it leaves every row in place.
                        db.SaveChanges();
                    }
                    else
                    {
                        // The message reports that the gateway does not exist; the catch below
                        // rethrows it unchanged.
                        throw new Exception("网关不存在！");
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Both bounds are inclusive, so a log stamped exactly at st or et is returned.
        /// </summary>
        public static List<DeviceElectLog> GetElectLogs(DateTime st, DateTime et)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    return db.DeviceElectLogs.Where(x => x.Time >= st && x.Time <= et).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static List<ElectrovalenceDetail> GetElectrovalences()
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // Returns every tariff detail across all tariffs, sorted by starting hour.
                    return db.ElectrovalenceDetails.OrderBy(ed => ed.StHour).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static List<ElectrovalenceDetail> GetElectrovalences(string electID)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // Returns the details of one tariff, sorted by starting hour.
                    return db.ElectrovalenceDetails.Where(ed => ed.ElectId == electID).OrderBy(ed => ed.StHour).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static List<Electrovalence> GetElectrovalenceList()
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // Returns all tariff headers without their details.
                    return db.Electrovalences.ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static Centralized GetCentralized(string id)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // Include loads the details and linked devices in the same query, so both
                    // collections are filled on the returned object after the context is disposed;
                    // null when the id is unknown.
                    return db.Centralizeds.Include(x => x.CentralizedDetails).Include(x => x.CentralizedDevices).Where(x => x.Id.Equals(id)).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static List<CentralizedDetail> GetCentralizedDetails(string id)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // Only details whose Status is "valid" are returned.
                    return db.CentralizedDetails.Where(x => x.CentralizedId.Equals(id) && x.Status.Equals("valid")).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static List<CentralizedDevice> GetCentralizedDevices(string id)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                try
                {
                    // Include fills each link's Dev entity so callers can read device data without
                    // another query.
                    return db.CentralizedDevices.Include(x => x.Dev).Where(x => x.CentralizedId.Equals(id)).ToList();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public static List<Schedule> GetAllSchedules()
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                // Returns only schedules whose Status is "valid", with their details and devices
                // loaded; exceptions propagate directly because there is no try block.
                return db.Schedules.Include(x => x.ScheduleDetails).Include(x => x.ScheduleDevices).Where(x => x.Status.Equals("valid")).ToList();
            }
        }
        //状态检测
        public static bool CheckMsScheduleIsValid(string id)
        {
            using (AuxDataContext db = new AuxDataContext())
            {
                // Returns false both for an unknown id and for a schedule whose Status is anything
                // other than "valid".
                Schedule s = db.Schedules.Where(x => x.Id.Equals(id)).FirstOrDefault();
                if (s != null)
                {
                    return s.Status.Equals("valid");
                }
            }
            return false;
        }
    }
}
