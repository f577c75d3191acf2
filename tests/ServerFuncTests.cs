/*
 * Drives the in-process server end to end over MQTT. Each test connects clients to the shared
 * broker: one plays a gateway subscribed to its downlink topic, another plays an app. It publishes
 * frames or JSON, then polls what the gateway received and what the database holds. Rows are
 * seeded with TestEnv.Sql and TestEnv.Gateway before the clients connect, and a fresh IMEI per
 * test keeps rows apart. Controls cuts the payload out of 0x52 frames, and the assertions compare
 * its last three bytes: a leading byte and a two-byte big-endian value, with temperatures
 * multiplied by ten.
 */
using CentralParse.Helper;
using MySql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Central.Tests
{
    /// <summary>
    /// End to end through the server side that TestEnv started: a test client plays the gateway.
    /// </summary>
    [Collection("Central")]
    public class ServerFuncTests
    {
        /// <summary>
        /// Downlink topic the server publishes to for one gateway; Up is the topic the gateway's
        /// own frames go in on.
        /// </summary>
        private static string Down(string imei) => "/s2d/01_0012_01/" + imei;
        private static string Up(string imei) => "/d2s/01_0012_01/" + imei;

        /// <summary>
        /// Subscribes to the gateway's downlink topic and blocks until connected, so nothing the
        /// server sends after this returns is missed.
        /// </summary>
        private static TestClient Gateway(string imei)
        {
            return TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD", Down(imei)).Result;
        }

        /// <summary>
        /// The function code and data of the 0x52 frames that reached the gateway.
        /// </summary>
        private static List<byte[]> Controls(TestClient gateway, string imei)
        {
            // In a frame laid out as TestEnv.Frame builds it, the header, two 7-byte addresses and
            // the 2-byte length fill indexes 0 to 17, so index 18 is the function code. Skip(19)
            // and Take(Length - 20) keep the bytes after it, up to but not including the final
            // check byte; a 35-byte frame yields 15 bytes.
            return gateway.On(Down(imei)).Where(f => f[18] == 0x52).Select(f => f.Skip(19).Take(f.Length - 20).ToArray()).ToList();
        }

        [Fact]
        public void GatewayFramesAreParsedSavedAndAnswered()
        {
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            using (var gateway = Gateway(imei))
            {
                gateway.Publish(Up(imei), TestEnv.GatewayFrame(imei, 0x50));
                Assert.True(TestEnv.WaitFor(() => gateway.On(Down(imei)).Any()));
                // The first downlink frame must be the answer to 0x50: from the platform address
                // to the gateway's MAC, function 0x50, data 00 A2. The server must also have
                // stored this IMEI for that MAC.
                byte[] ack = gateway.On(Down(imei))[0];
                Assert.Equal(TestEnv.Frame(TestEnv.Platform, mac, 0x50, 0x00, 0xA2), ack);
                Assert.Equal(imei, MySqlHelper.GetImeiByMac(mac));

                // Three bytes that are not a valid frame; the status frame sent right after must
                // still be handled.
                gateway.Publish(Up(imei), new byte[] { 1, 2, 3 });
                // Five zero bytes come before one record for port 0, sys 0, unit 1 counted from 0,
                // offline, on, mode 1, set 250, ambient 20.
                byte[] status = new byte[5].Concat(TestEnv.StatusRecord(0, 0, 1, false, true, 1, 250, 20, 0)).ToArray();
                gateway.Publish(Up(imei), TestEnv.GatewayFrame(imei, 0x51, status));
                // The record's 0-0-1 is stored as mac-1-1-2, each number plus one; Single also
                // proves that only one device row was created.
                Assert.True(TestEnv.WaitFor(() => MySqlHelper.GetDevicesByImei(imei).Any(x => x.DevStatus == "2")));
                Assert.Equal(mac + "-1-1-2", MySqlHelper.GetDevicesByImei(imei).Single().DevCode);
            }
        }

        [Fact]
        public void ClientControlReachesTheGateway()
        {
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            using (var gateway = Gateway(imei))
            using (var app = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD").Result)
            {
                // One device code and two controls; the wait below expects one 0x52 frame per
                // control, in the order given.
                app.Publish("/Client/Control/x", JsonConvert.SerializeObject(new { Type = "s", Imei = imei, Codes = new[] { mac + "-1-1-1" }, Controls = new[] { "Switch:0", "Mode:3" } }));
                Assert.True(TestEnv.WaitFor(() => Controls(gateway, imei).Count == 2));
                var controls = Controls(gateway, imei);
                // Switch:0 arrives as 00 00 00 and Mode:3 as 01 00 03, the value being the last
                // two bytes, big-endian.
                Assert.Equal(new byte[] { 0x00, 0x00, 0x00 }, controls[0].Skip(13));
                Assert.Equal(new byte[] { 0x01, 0x00, 0x03 }, controls[1].Skip(13));
            }
        }

        [Fact]
        public void CentralizedActivationSendsItsSettingsToTheDevicesGateway()
        {
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            // One device, 1-1-1; ids maps its code to the DevId that the link rows below need.
            var ids = TestEnv.Gateway(imei, (1, 1, 1));
            string valid = MySqlHelper.GetGUID(), invalid = MySqlHelper.GetGUID();
            // Both sets get a valid temp 26 detail and an invalid mode 2 detail on the same
            // device, so only the set's own status tells them apart.
            foreach (var (id, status) in new[] { (valid, "valid"), (invalid, "invalid") })
            {
                TestEnv.Sql("INSERT INTO Centralizeds (Id, Name, Status, Creator) VALUES ({0}, 'c', {1}, '')", id, status);
                TestEnv.Sql("INSERT INTO CentralizedDetails (Id, CentralizedId, `Key`, Value, Status) VALUES ({0}, {1}, 'temp', '26', 'valid')", MySqlHelper.GetGUID(), id);
                TestEnv.Sql("INSERT INTO CentralizedDetails (Id, CentralizedId, `Key`, Value, Status) VALUES ({0}, {1}, 'mode', '2', 'invalid')", MySqlHelper.GetGUID(), id);
                TestEnv.Sql("INSERT INTO CentralizedDevices (Id, CentralizedId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), id, ids[mac + "-1-1-1"]);
            }
            using (var gateway = Gateway(imei))
            using (var app = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD").Result)
            {
                // The invalid set and an id with no rows are activated first; neither may send
                // anything, so the frame checked below can only come from the valid set.
                app.Publish("/Centralized/Active/x", invalid + ";active;2024-01-01 08:00:00");
                app.Publish("/Centralized/Active/x", MySqlHelper.GetGUID() + ";active;2024-01-01 08:00:00");
                app.Publish("/Centralized/Active/x", valid + ";active;2024-01-01 08:00:00");
                Assert.True(TestEnv.WaitFor(() => Controls(gateway, imei).Any()));
                // Gives any further frames time to arrive, so Single fails if the invalid set or
                // the invalid mode detail also produced one.
                System.Threading.Thread.Sleep(500);
                // Temp 26 is sent as 09 01 04, 0x0104 being 260, ten times 26.
                Assert.Equal(new byte[] { 0x09, 0x01, 0x04 }, Controls(gateway, imei).Single().Skip(13));
            }
        }

        [Fact]
        public void ScheduleFiresAtItsTimeUnlessDeleted()
        {
            // 28 seconds ahead leaves room for the inserts and the 15-second pause before one
            // schedule is deleted. The UTC time of day and UTC weekday of this moment feed
            // TotalSeconds and Utcdays.
            DateTime due = DateTime.UtcNow.AddSeconds(28);
            var gateways = new List<(string imei, string schedule, TestClient client)>();
            foreach (int n in new[] { 0, 1 })
            {
                string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei), id = MySqlHelper.GetGUID();
                var ids = TestEnv.Gateway(imei, (1, 1, 1));
                TestEnv.Sql("INSERT INTO Schedules (Id, Name, Status, Creator) VALUES ({0}, 's', 'valid', '')", id);
                // Utcdays has bit n set for DayOfWeek n, Sunday being 0, so a Wednesday due time
                // gives 1 << 3 = 8.
                TestEnv.Sql("INSERT INTO ScheduleDetails (Id, ScheduleId, `Key`, Value, Status, Time, Days, TotalSeconds, Utcdays, Type) VALUES ({0}, {1}, 'switch', '1', 'valid', '', '', {2}, {3}, '1')",
                    MySqlHelper.GetGUID(), id, (int)due.TimeOfDay.TotalSeconds, 1 << (int)due.DayOfWeek);
                TestEnv.Sql("INSERT INTO ScheduleDevices (Id, ScheduleId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), id, ids[mac + "-1-1-1"]);
                // Each gateway keeps its schedule id, so the second schedule can be deleted and
                // its client checked later.
                gateways.Add((imei, id, Gateway(imei)));
            }
            string zoneImei = TestEnv.NewImei(), zone = MySqlHelper.GetGUID(), zoneDetail = MySqlHelper.GetGUID();
            var zoneIds = TestEnv.Gateway(zoneImei, (1, 1, 1));
            TestEnv.Sql("INSERT INTO Schedules (Id, Name, Status, Creator) VALUES ({0}, 'z', 'valid', '')", zone);
            // The zone detail has no time or weekday. It is fired by hand below, and its ValueEnd
            // of 20 is what ZoneEnd must send.
            TestEnv.Sql("INSERT INTO ScheduleDetails (Id, ScheduleId, `Key`, Value, Status, Time, Days, TotalSeconds, Utcdays, Duration, Type, ValueEnd) VALUES ({0}, {1}, 'temp', '26', 'valid', '', '', 0, 0, 1, '0', '20')", zoneDetail, zone);
            TestEnv.Sql("INSERT INTO ScheduleDevices (Id, ScheduleId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), zone, zoneIds.Values.Single());
            System.Threading.Thread.Sleep(15000);
            // The second schedule is deleted about 13 seconds before it is due, so although it was
            // valid when written it must not fire.
            TestEnv.Sql("UPDATE Schedules SET Status = 'deleted' WHERE Id = {0}", gateways[1].schedule);

            // Waits up to 30 seconds, past the due time. The first gateway must get switch 1 as 00
            // 00 01; the second must get nothing.
            Assert.True(TestEnv.WaitFor(() => Controls(gateways[0].client, gateways[0].imei).Any(), 30000));
            Assert.Equal(new byte[] { 0x00, 0x00, 0x01 }, Controls(gateways[0].client, gateways[0].imei)[0].Skip(13));
            Assert.Empty(Controls(gateways[1].client, gateways[1].imei));
            gateways.ForEach(g => g.client.Dispose());

            using (var zoneGateway = Gateway(zoneImei))
            {
                // The cron key is built from the schedule and detail ids; ZoneEnd sends ValueEnd
                // 20 as 09 00 C8, 0x00C8 being 200.
                Func.ScheduleFunc.GetInstance().ScheduleTimesUp(Tuple.Create("Cron_Schedule_" + zone + "_" + zoneDetail, "ZoneEnd"));
                Assert.True(TestEnv.WaitFor(() => Controls(zoneGateway, zoneImei).Any()));
                Assert.Equal(new byte[] { 0x09, 0x00, 0xC8 }, Controls(zoneGateway, zoneImei)[0].Skip(13));
            }
            // 0x42 sets bits 1 and 6. With a time of one day plus 60 seconds, the expected days
            // move one on, to indexes 2 and 0, bit 6 wrapping to index 0.
            Assert.Equal(new[] { true, false, true, false, false, false, false }, new Func.CronLine(0x42, 86400 + 60, "ZoneEnd").cl_Dow);
        }

        [Fact]
        public void ChargeRequestIsAnsweredOnItsToken()
        {
            BillingTests.Tariffs((0, 24, 1.5));
            var (mac, codes) = BillingTests.System();
            // The wildcard subscription is in place before the request is published, so the reply
            // on the token's topic cannot be missed.
            using (var app = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD", "/Data/Reply/#").Result)
            {
                app.Publish("/Client/Charge/x", JsonConvert.SerializeObject(new { Type = "charge", IduType = "valid", Token = "tok-" + mac, St = BillingTests.St, Et = BillingTests.St.AddHours(2), Codes = codes }));
                // The reply comes back on /Data/Reply/ followed by the request's Token.
                Assert.True(TestEnv.WaitFor(() => app.On("/Data/Reply/tok-" + mac).Any()));
                var reply = JObject.Parse(Encoding.UTF8.GetString(app.On("/Data/Reply/tok-" + mac)[0]));
                // Keyed by device code, the price must equal 14 × 1.5 = 21 to six decimal places.
                Assert.Equal(14 * 1.5, (double)reply[mac + "-1-1-1"]["AllPrice"], 6);
                Assert.Equal("Tenant", (string)reply[mac + "-1-1-1"]["User"]["Name"]);
            }
        }
    }
}
