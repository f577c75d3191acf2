/*
 * Exercises MySqlHelper against the live database. It covers saving gateways and devices and
 * reading them back through the device view, IMEI history spans, gateway deletion across related
 * tables, and login checks. The last test checks LogTxtSaver's file output. Each test builds its
 * own IMEI and MAC, and the tests share the Central collection, so they do not run in parallel.
 */
using LogSaver;
using MySql;
using MySql.Models;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Central.Tests
{
    [Collection("Central")]
    public class DatabaseTests
    {
        [Fact]
        public void HeartbeatRecordsGatewayPortsSystemsAndDevicesSeenThroughTheView()
        {
            // The MAC is the literal MAC followed by the IMEI from its fifth character on.
            string imei = TestEnv.NewImei(), mac = "MAC" + imei.Substring(4);
            MySqlHelper.SaveGPRS(imei, mac, null);
            // Saving the same IMEI again must update the one Gprs row, here giving it the name
            // Hall, rather than adding a second.
            MySqlHelper.SaveGPRS(imei, mac, "Hall");
            MySqlHelper.SaveDevices(mac + "-1-1-1", mac, 1, 1, 1);
            MySqlHelper.SaveDevices(mac + "-1-2-3", mac, 1, 2, 3);
            // Saving a device code twice keeps one device. A code whose gateway MAC was never
            // saved is not stored at all.
            MySqlHelper.SaveDevices(mac + "-1-1-1", mac, 1, 1, 1);
            MySqlHelper.SaveDevices("nogateway-1-1-1", "nogateway", 1, 1, 1);

            var devices = MySqlHelper.GetDevicesByImei(imei).OrderBy(x => x.DevCode).ToList();
            Assert.Equal(new[] { mac + "-1-1-1", mac + "-1-2-3" }, devices.Select(x => x.DevCode));
            // The device's Name reads Hall, the gateway's name, while port, system and unit
            // numbers come back as saved.
            Assert.Equal("Hall", devices[0].Name);
            Assert.Equal(1, devices[1].PortNum);
            Assert.Equal(2, devices[1].SysNum);
            Assert.Equal(3, devices[1].DevNum);
            using (var db = new AuxDataContext())
            {
                Assert.Equal(1, db.Gprs.Count(x => x.Imei == imei));
                Assert.False(db.Devices.Any(x => x.Code == "nogateway-1-1-1"));
                string other = TestEnv.NewImei();
                // For a known IMEI saved with a different MAC, SaveGPRS replaces the MAC on the
                // existing row and keeps the count at one.
                MySqlHelper.SaveGPRS(other, "OLD", "Lobby");
                MySqlHelper.SaveGPRS(other, "NEW", "Lobby");
                var g = db.Gprs.Single(x => x.Imei == other);
                Assert.Equal(("NEW", "Lobby"), (g.Gprs, g.Name));
            }
            // Item1 of each GetDeviceCodesByImei tuple is a device id, matching the DevIds from
            // GetDevicesByImei.
            Assert.Equal(devices.Select(x => x.DevId).OrderBy(x => x), MySqlHelper.GetDeviceCodesByImei(imei).Select(x => x.Item1).OrderBy(x => x));
            Assert.Equal(imei, MySqlHelper.GetImeiByMac(mac));

            // UpdateDevStatus reports whether a device with that code existed; an unknown code
            // returns false.
            Assert.True(MySqlHelper.UpdateDevStatus(mac + "-1-2-3", "2"));
            Assert.False(MySqlHelper.UpdateDevStatus(mac + "-9-9-9", "2"));
            Assert.Equal("2", MySqlHelper.GetDevDetail(devices[1].DevId).DevStatus);
        }

        [Fact]
        public void ImeiLogsSplitTheSpanWhereTheGatewayImeiChanged()
        {
            string imei = TestEnv.NewImei(), mac = "MAC" + imei.Substring(4);
            MySqlHelper.SaveGPRS(imei, mac, null);
            string gprsId;
            using (var db = new AuxDataContext())
            {
                gprsId = db.Gprs.Single(x => x.Imei == imei).Id;
            }
            DateTime st = new DateTime(2024, 3, 1), change = new DateTime(2024, 3, 10), et = new DateTime(2024, 3, 20);
            // With no GprsLogs row, the whole range is one span carrying the current IMEI.
            Assert.Equal(new[] { (st, et, imei) }, MySqlHelper.GetImeiLogs(imei, st, et).Select(x => (x.St, x.Et, x.Imei)));

            // Per the expected spans, a log row at change makes the time before it belong to
            // OLDIMEI and the time after it to the current IMEI.
            TestEnv.Sql("INSERT INTO GprsLogs (Id, GprsId, Time, Imei) VALUES ({0}, {1}, {2}, {3})", MySqlHelper.GetGUID(), gprsId, change, "OLDIMEI");
            var spans = MySqlHelper.GetImeiLogs(imei, st, et).Select(x => (x.St, x.Et, x.Imei)).ToList();
            // The earlier span ends one second before change, so the two spans share no instant.
            Assert.Equal(new[] { (st, change.AddSeconds(-1), "OLDIMEI"), (change, et, imei) }, spans);

            // When et equals change, only the OLDIMEI span remains, and it runs to et itself
            // rather than to one second before.
            Assert.Equal(new[] { (st, change, "OLDIMEI") }, MySqlHelper.GetImeiLogs(imei, st, change).Select(x => (x.St, x.Et, x.Imei)));
            // An IMEI with no gateway row yields no spans.
            Assert.Empty(MySqlHelper.GetImeiLogs("unknown", st, et));
        }

        [Fact]
        public void DeleteGatewayRemovesEverythingUnderItAndRefusesAnUnknownImei()
        {
            string imei = TestEnv.NewImei(), mac = "MAC" + imei.Substring(4);
            MySqlHelper.SaveGPRS(imei, mac, null);
            MySqlHelper.SaveDevices(mac + "-1-1-1", mac, 1, 1, 1);
            MySqlHelper.SaveDevices(mac + "-2-1-1", mac, 2, 1, 1);
            string devId = MySqlHelper.GetDevicesByImei(imei).First().DevId;
            MySqlHelper.SaveLatestElect(devId, DateTime.Now, 3.5);
            // A usage reading and a user link on one device check that deletion also reaches rows
            // in other tables.
            TestEnv.Sql("INSERT INTO UserDevices (Id, UserId, DevId) VALUES ({0}, 'someone', {1})", MySqlHelper.GetGUID(), devId);

            MySqlHelper.DeleteGPRS(imei);

            using (var db = new AuxDataContext())
            {
                Assert.False(db.Gprs.Any(x => x.Imei == imei));
                Assert.False(db.Devices.Any(x => x.Code.StartsWith(mac)));
                // Ports are checked across the whole table: no port may be left without an
                // existing gateway, not only this gateway's ports.
                Assert.False(db.Ports.Any(x => x.GprsId == null || db.Gprs.All(g => g.Id != x.GprsId)));
                Assert.False(db.DeviceElects.Any(x => x.DevId == devId));
                Assert.False(db.UserDevices.Any(x => x.DevId == devId));
            }
            // A second delete of the same IMEI throws, as the gateway is already gone.
            Assert.Throws<Exception>(() => MySqlHelper.DeleteGPRS(imei));
        }

        [Fact]
        public void LoginAndUserChecksNeedTheMatchingPassword()
        {
            string id = MySqlHelper.GetGUID();
            TestEnv.Sql("INSERT INTO Users (Id, Code, Role, Password, Name, CreateTime, Status) VALUES ({0}, {1}, 2, 'pw', 'n', NOW(), 1)", id, "code" + id);
            // LoginCheck looks the user up by Code, while UserCheck takes the Id; both need the
            // stored password.
            Assert.True(MySqlHelper.LoginCheck("code" + id, "pw"));
            Assert.False(MySqlHelper.LoginCheck("code" + id, "other"));
            Assert.False(MySqlHelper.LoginCheck("nobody" + id, "pw"));
            Assert.True(MySqlHelper.UserCheck(id, "pw"));
            Assert.False(MySqlHelper.UserCheck(id, "other"));
            // These two accounts are not inserted by the test, so they must already be in the
            // database; the broker tests log in with the second pair.
            Assert.True(MySqlHelper.LoginCheck("<MQTT_USERNAME>", "<MQTT_PASSWORD>"));
            Assert.True(MySqlHelper.LoginCheck("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD"));
        }

        [Fact]
        public void LogSaverWritesItsTimedLineIntoItsFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "central-log-" + Guid.NewGuid().ToString("N"));
            var saver = new LogTxtSaver(dir);
            // A line given a time gets a bracketed month-day hour:minute:second prefix, and a line
            // without one is written as is. Both lines land in the single file created in the new
            // folder.
            saver.Save("hello", new DateTime(2024, 5, 6, 7, 8, 9));
            saver.Save("plain");
            string file = Directory.GetFiles(dir).Single();
            Assert.Equal(new[] { "[05-06 07:08:09] hello", "plain" }, File.ReadAllLines(file));
        }
    }
}
