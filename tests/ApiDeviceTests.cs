/*
 * Integration tests that call the web API over HTTP through the shared ApiHost fixture, using an
 * admin token made for each test. They check the JSON replies and also the database and record
 * files directly. Each test builds its own gateways from new IMEIs. The tests cover device
 * allocation, listing by role, renaming and reading record files; tariffs; gateway replacement;
 * public and invalid marking; and the home page's monthly and daily sums.
 */
using CentralParse.Helper;
using MySql;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Central.Tests.ApiHost;

namespace Central.Tests
{
    /// <summary>
    /// Every class in the "Central" collection runs one at a time under xUnit, not in parallel.
    /// </summary>
    [Collection("Central")]
    public class ApiDeviceTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;
        private readonly string _admin;

        public ApiDeviceTests(ApiHost api)
        {
            _api = api;
            // A role-1 user's code becomes the token used as admin throughout.
            _admin = _api.Token(User(1).code);
        }

        /// <summary>
        /// Turns a JSON array into its string values.
        /// </summary>
        private static string[] Strings(JToken list) => list.Select(x => (string)x).ToArray();

        [Fact]
        public void DevicesAreListedPerRoleAllocatedRenamedAndReadFromTheRecordFiles()
        {
            // The MAC is derived from the IMEI. Device codes are MAC-a-b-c, built from the triples
            // passed to Gateway, and ids maps each code to its device id.
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            var ids = TestEnv.Gateway(imei, (1, 1, 1), (1, 1, 2), (1, 1, 3));
            string d1 = ids[mac + "-1-1-1"], d2 = ids[mac + "-1-1-2"], d3 = ids[mac + "-1-1-3"];
            // Two charging users and one non-charging viewer, all of role 3.
            var (payer, payerCode) = User(3, charging: 1);
            var (otherPayer, _) = User(3, charging: 1);
            var (viewer, viewerCode) = User(3);

            Assert.True(Ok(_api.Post("/api/Devices/Allocate", new { Type = "add", UserID = payer, DevIDs = new[] { d1, d2 } }, _admin).body));
            var conflict = _api.Post("/api/Devices/Allocate", new { Type = "add", UserID = otherPayer, DevIDs = new[] { d1 } }, _admin).body;
            // Giving d1 to a second charging user is refused with code "500.1" and the conflicting
            // device id as msg.
            Assert.Equal(("500.1", d1), ((string)Field(Field(conflict, "result"), "code"), (string)Field(Field(conflict, "result"), "msg")));
            // Giving the same d1 to the non-charging viewer is still accepted.
            Assert.True(Ok(_api.Post("/api/Devices/Allocate", new { Type = "add", UserID = viewer, DevIDs = new[] { d1, d3 } }, _admin).body));
            Assert.False(Ok(_api.Post("/api/Devices/Allocate", new { Type = "add", UserID = "missing", DevIDs = new[] { d1 } }, _admin).body));
            // After d2 is removed, the payer holds only d1.
            Assert.True(Ok(_api.Post("/api/Devices/Allocate", new { Type = "remove", UserID = payer, DevIDs = new[] { d2 } }, _admin).body));

            Assert.Equal(new[] { d1 }, Strings(_api.Get("/api/Devices/AllocatedDevs?uID=" + payer, _admin).body));
            // The viewer holds d1 and d3, so the count is 2.
            Assert.Equal(2, (int)_api.Get("/api/Devices/DevsCnt?uID=" + viewer, _admin).body);
            // A role-3 token lists only its own devices, while the admin lists all of them,
            // including d2, which is now unallocated.
            Assert.Equal(new[] { d1 }, Values(_api.Get("/api/Devices/Get", _api.Token(payerCode)).body, "devId"));
            var all = Values(_api.Get("/api/Devices/Get", _admin).body, "devId");
            Assert.Contains(d2, all);
            // Of d1 and d3, only d1 is held by a charging user, and only d1 is expected among the
            // smart devices.
            var smart = Strings(_api.Get("/api/Devices/SmartDevs", _admin).body);
            Assert.Contains(d1, smart);
            Assert.DoesNotContain(d3, smart);

            Assert.True(Ok(_api.Post("/api/Devices/Rename", new { ID = d3, Name = "Lobby" }, _admin).body));
            Assert.Equal("Lobby", MySqlHelper.GetDevDetail(d3).DevName);
            // Renaming an unknown id is refused.
            Assert.False(Ok(_api.Post("/api/Devices/Rename", new { ID = "missing", Name = "x" }, _admin).body));
            string viewerToken = _api.Token(viewerCode);
            // The viewer may neither rename nor allocate d2, which it doesn't hold, and it gets an
            // empty list for another user's allocations.
            Assert.False(Ok(_api.Post("/api/Devices/Rename", new { ID = d2, Name = "Taken" }, viewerToken).body));
            Assert.False(Ok(_api.Post("/api/Devices/Allocate", new { Type = "add", UserID = otherPayer, DevIDs = new[] { d2 } }, viewerToken).body));
            Assert.Empty(_api.Get("/api/Devices/AllocatedDevs?uID=" + payer, viewerToken).body);

            var t = new DateTime(2024, 4, 2, 10, 0, 0);
            // No electricity rows are written. The running rows are (port, system, indoor, time,
            // power, mode, set, amb, fan, err), written for the gateway's month of t.
            TestEnv.WriteRecords(imei, t, new (int, int, int, int, DateTime, int, int, int, int)[0], new[]
            {
                (1, 1, 0, t, 1, 2, 26, 30, 3, 0),
                (1, 1, 0, t.AddMinutes(5), 0, 2, 26, 29, 3, 7),
                (1, 1, 1, t, 1, 1, 20, 20, 1, 0),
                (1, 1, 0, t.AddHours(3), 1, 1, 20, 20, 1, 0),
            });
            // The range 09:00 to 12:00 keeps the two indoor-0 rows at 10:00 and 10:05. The
            // indoor-1 row belongs to another unit and the 13:00 row is past et, so the count is
            // 2.
            var datas = _api.Get("/api/Devices/Datas?id=" + d1 + "&st=2024-04-02 09:00&et=2024-04-02 12:00", _admin).body;
            Assert.Equal(2, datas.Count());
            // The first row comes back with power 1 as sw true, mode 2, fan 3 as wind, amb 30, set
            // 26, and err 0 as the string "0".
            Assert.Equal((true, 2, 3, 30, 26, "0"), ((bool)datas[0]["sw"], (int)datas[0]["mode"], (int)datas[0]["wind"], (int)datas[0]["amb"], (int)datas[0]["set"], (string)datas[0]["err"]));
            Assert.Equal("7", (string)datas[1]["err"]);
            var switches = _api.Get("/api/Devices/Switch?id=" + d1 + "&st=2024-04-02 09:00&et=2024-04-02 12:00", _admin).body;
            // Switch gives each sample's time and power state: on at 10:00, then off at 10:05.
            Assert.Equal(new[] { (t, true), (t.AddMinutes(5), false) }, switches.Select(x => ((DateTime)x["t"], (bool)x["sw"])));
            // No May file was written, so a range in May yields nothing.
            Assert.Empty(_api.Get("/api/Devices/Switch?id=" + d1 + "&st=2024-05-01&et=2024-05-02", _admin).body);
        }

        [Fact]
        public void TariffsAreSavedListedRenamedAndDeleted()
        {
            string a = MySqlHelper.GetGUID(), b = MySqlHelper.GetGUID();
            // Two named tariffs are inserted straight into the table for the rename and delete
            // checks.
            TestEnv.Sql("INSERT INTO Electrovalences (Id, Name) VALUES ({0}, 'Day'), ({1}, 'Night')", a, b);
            Assert.True(Ok(_api.Post("/api/Electrovalence/Save", new { Details = new[] { new { StHour = 0, EtHour = 8, ElectValue = 0.5 }, new { StHour = 8, EtHour = 24, ElectValue = 1.0 } } }, _admin).body));
            // The second save replaces the first save's details, as both the detail listing and
            // the stored values show.
            Assert.True(Ok(_api.Post("/api/Electrovalence/Save", new { Details = new[] { new { StHour = 0, EtHour = 12, ElectValue = 0.6 }, new { StHour = 12, EtHour = 24, ElectValue = 1.2 } } }, _admin).body));
            // A body without details is refused.
            Assert.False(Ok(_api.Post("/api/Electrovalence/Save", new { }, _admin).body));
            // Sorted by start hour, so the check doesn't depend on the reply's order.
            var details = _api.Get("/api/Electrovalence/detail", _admin).body.OrderBy(x => (int)Field(x, "stHour")).ToList();
            Assert.Equal(new[] { (0, 12, 0.6), (12, 24, 1.2) }, details.Select(x => ((int)Field(x, "stHour"), (int)Field(x, "etHour"), (double)Field(x, "electValue"))));
            Assert.Equal(new[] { 0.6, 1.2 }, MySqlHelper.GetElectrovalences().Select(x => x.ElectValue));

            Assert.True(Ok(_api.Post("/api/Electrovalence/Rename", new { ID = a, Name = "Peak" }, _admin).body));
            Assert.False(Ok(_api.Post("/api/Electrovalence/Rename", new { ID = "missing", Name = "x" }, _admin).body));
            var list = _api.Get("/api/Electrovalence/list", _admin).body;
            Assert.Equal("Peak", (string)Field(list.Single(x => (string)Field(x, "id") == a), "name"));
            Assert.True(Ok(_api.Post("/api/Electrovalence/Delete", new { ID = b }, _admin).body));
            // Deleting b succeeds once; deleting the same id again is refused.
            Assert.False(Ok(_api.Post("/api/Electrovalence/Delete", new { ID = b }, _admin).body));
            Assert.DoesNotContain(b, Values(_api.Get("/api/Electrovalence/list", _admin).body, "id"));
        }

        [Fact]
        public void GatewayChangeRewritesDeviceCodesAndLogsIt()
        {
            // taken is already registered as a gateway; fresh is used by none yet.
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei), taken = TestEnv.NewImei(), fresh = TestEnv.NewImei();
            var ids = TestEnv.Gateway(imei, (1, 1, 1), (2, 1, 1));
            TestEnv.Gateway(taken);
            // A public-device row and an electricity log give the change something to rewrite
            // besides the device codes.
            TestEnv.Sql("INSERT INTO PublicDevices (Id, DevId, DevNum, SysCode, Type) VALUES ({0}, {1}, 1, {2}, 'public')", MySqlHelper.GetGUID(), ids[mac + "-1-1-1"], mac + "-1-1");
            MySqlHelper.SaveElectLogs(new Dictionary<string, DateTime> { { mac + "-2-1-1", DateTime.Now } });

            var gateway = _api.Get("/api/GPRS/list", _admin).body.Single(x => (string)Field(x, "imei") == imei);
            string gprsId = (string)Field(gateway, "id");
            Assert.Equal(new[] { mac + "-1-1-1", mac + "-2-1-1" }, Values(_api.Get("/api/GPRS/Devices?id=" + gprsId, _admin).body, "code").OrderBy(x => x));
            Assert.Empty(_api.Get("/api/GPRS/Devices?id=missing", _admin).body);

            var time = new DateTime(2024, 7, 1, 12, 0, 0);
            // The change is refused with "500.1" for the malformed new code "123", with "500.2"
            // when the new IMEI is already a gateway, and with "500.3" when the current IMEI has
            // no gateway.
            Assert.Equal("500.1", (string)Field(_api.Post("/api/GPRS/Change", new { CurrentCode = imei, NewCode = "123", Time = time }, _admin).body, "result"));
            Assert.Equal("500.2", (string)Field(_api.Post("/api/GPRS/Change", new { CurrentCode = imei, NewCode = taken, Time = time }, _admin).body, "result"));
            Assert.Equal("500.3", (string)Field(_api.Post("/api/GPRS/Change", new { CurrentCode = fresh, NewCode = TestEnv.NewImei(), Time = time }, _admin).body, "result"));
            Assert.True(Ok(_api.Post("/api/GPRS/Change", new { CurrentCode = imei, NewCode = fresh, Time = time }, _admin).body));

            string newMac = CommonHelper.ImeiToMac(fresh);
            // The devices move to fresh's MAC and keep each -a-b-c suffix.
            Assert.Equal(new[] { newMac + "-1-1-1", newMac + "-2-1-1" }, MySqlHelper.GetDevicesByImei(fresh).Select(x => x.DevCode).OrderBy(x => x));
            // The public row keeps device number 1 under the new system code.
            Assert.Equal(new[] { 1 }, MySqlHelper.GetPublicDevIDs(newMac + "-1-1"));
            using (var db = new AuxDataContext())
            {
                Assert.Equal(newMac + "-2-1-1", db.DeviceElectLogs.Single(x => x.DevId == ids[mac + "-2-1-1"]).DevCode);
                // The gateway log holds the old IMEI and the change time given in the request.
                Assert.Equal((time, imei), db.GprsLogs.Where(x => x.GprsId == gprsId).Select(x => new { x.Time, x.Imei }).AsEnumerable().Select(x => (x.Time, x.Imei)).Single());
                Assert.True(db.UserLogs.Any(x => x.Type == "GRPS_Change" && x.Log.Contains(fresh)));
            }
        }

        [Fact]
        public void PublicEditMarksDevicesAndListsThemPerRole()
        {
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            var ids = TestEnv.Gateway(imei, (1, 1, 1), (1, 1, 2), (1, 1, 3));
            string d1 = ids[mac + "-1-1-1"], d2 = ids[mac + "-1-1-2"], d3 = ids[mac + "-1-1-3"];
            // The first edit marks d1 public and d2 and d3 invalid; the unknown id "missing"
            // doesn't make the call fail.
            Assert.True(Ok(_api.Post("/api/Public/Edit", new[]
            {
                new { SysCode = mac + "-1-1", Type = "public", IDs = new[] { d1, "missing" } },
                new { SysCode = mac + "-1-1", Type = "invalid", IDs = new[] { d2, d3 } },
            }, _admin).body));
            // Only the effect is checked: d3 goes back to normal.
            _api.Post("/api/Public/Edit", new[] { new { SysCode = mac + "-1-1", Type = "normal", IDs = new[] { d3 } } }, _admin);
            // The public and invalid lists hold device numbers, not ids: 1 for d1 and 2 for d2.
            Assert.Equal(new[] { 1 }, MySqlHelper.GetPublicDevIDs(mac + "-1-1"));
            Assert.Equal(new[] { 2 }, MySqlHelper.GetInvalidDevIDs(mac + "-1-1"));

            var list = _api.Get("/api/Public/List", _admin).body.Where(x => ids.ContainsValue((string)Field(x, "id"))).ToDictionary(x => (string)Field(x, "id"));
            Assert.Equal(("public", "invalid", "normal"), ((string)Field(list[d1], "type"), (string)Field(list[d2], "type"), (string)Field(list[d3], "type")));
            Assert.Equal(mac + "-1-1", (string)Field(list[d1], "sys"));

            var (tenant, code) = User(3);
            TestEnv.Sql("INSERT INTO UserDevices (Id, UserId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), tenant, d2);
            // The tenant sees only d2, the device it holds.
            Assert.Equal(new[] { d2 }, Values(_api.Get("/api/Public/List", _api.Token(code)).body, "id"));
            // The tenant's edit of d1, which it doesn't hold, leaves d1 public.
            _api.Post("/api/Public/Edit", new[] { new { SysCode = mac + "-1-1", Type = "normal", IDs = new[] { d1 } } }, _api.Token(code));
            Assert.Equal(new[] { 1 }, MySqlHelper.GetPublicDevIDs(mac + "-1-1"));
        }

        [Fact]
        public void HomeSumsTheUsersReadingsPerMonthAndDay()
        {
            // The devices are sorted so that the first two can go to the tenant and the third
            // stays out.
            var devices = TestEnv.Gateway(TestEnv.NewImei(), (1, 1, 1), (1, 1, 2), (1, 1, 3)).Values.OrderBy(x => x).ToList();
            var (tenant, code) = User(3);
            foreach (string dev in devices.Take(2))
            {
                TestEnv.Sql("INSERT INTO UserDevices (Id, UserId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), tenant, dev);
            }
            DateTime today = DateTime.Today;
            // Readings: 1.5 and 2.0 yesterday, 4.0 three days ago and 8.0 today on the tenant's
            // devices, plus 100.0 yesterday on the device the tenant doesn't hold.
            var readings = new[] { (devices[0], today.AddDays(-1).AddHours(3), 1.5), (devices[1], today.AddDays(-1).AddHours(9), 2.0),
                (devices[0], today.AddDays(-3), 4.0), (devices[1], today.AddHours(1), 8.0), (devices[2], today.AddDays(-1), 100.0) };
            foreach (var (dev, time, value) in readings)
            {
                MySqlHelper.SaveLatestElect(dev, time, value);
            }
            string token = _api.Token(code);
            var daily = _api.Get("/api/Home/Daily", token).body;
            // Daily has 30 entries, starting with yesterday. Entry 0 is 1.5 + 2.0 = 3.5, and entry
            // 2, three days ago, is 4.0.
            Assert.Equal(30, daily.Count());
            Assert.Equal((today.AddDays(-1).Day, 3.5), ((int)Field(daily[0], "day"), (double)Field(daily[0], "value")));
            Assert.Equal(4.0, (double)Field(daily[2], "value"));

            var monthly = _api.Get("/api/Home/Monthly", token).body;
            Assert.Equal(12, monthly.Count());
            var month = new DateTime(today.Year, today.Month, 1);
            // The tenant's four readings that fall on or after the 1st of this month are summed;
            // the 100.0 reading is left out because it isn't on a tenant device.
            double thisMonth = readings.Take(4).Where(r => r.Item2 >= month).Sum(r => r.Item3);
            Assert.Equal((today.Month, thisMonth), ((int)Field(monthly[0], "month"), (double)Field(monthly[0], "value")));
            // Yesterday's admin total covers every device, at least 1.5 + 2.0 + 100.0 = 103.5, so
            // the check is a lower bound.
            Assert.True((double)Field(_api.Get("/api/Home/Daily", _admin).body[0], "value") >= 103.5);
        }
    }
}
