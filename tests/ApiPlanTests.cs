/*
 * Exercises the group, schedule and centralized-control endpoints of a running API host, and
 * stopping a host over MQTT. Each ApiPlanTests instance gets a fresh role 1 account and token from
 * the shared ApiHost fixture, creates its own users, gateways and records with unique names, and
 * checks results both through the API and directly in the database through AuxDataContext and
 * MySqlHelper. Ownership is tested by repeating calls with a second ordinary user's token and
 * expecting refusal. ApiStopTests starts its own host on another port because the stop message it
 * publishes ends that process.
 */
using CentralParse.Helper;
using MySql;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using Xunit;
using static Central.Tests.ApiHost;

namespace Central.Tests
{
    /// <summary>
    /// Groups, schedules and centralized controls through the API.
    /// </summary>
    [Collection("Central")]
    public class ApiPlanTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;
        private readonly string _admin;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs under a newly inserted
        /// role 1 account.
        /// </summary>
        public ApiPlanTests(ApiHost api)
        {
            _api = api;
            _admin = _api.Token(User(1).code);
        }

        /// <summary>
        /// Reads the whole group list on each call and returns null once the group is gone.
        /// </summary>
        private JToken Group(string id) => _api.Get("/api/Group/Get", _admin).body.SingleOrDefault(x => (string)Field(x, "id") == id);

        private string NewGroup(string parent, string name)
        {
            Assert.True(Ok(_api.Post("/api/Group/Save", new { ParentID = parent, Name = name }, _admin).body));
            // Save returns no id, so the new group is found by name; callers keep names unique
            // with a random tag, and Last picks the newest match.
            return (string)Field(_api.Get("/api/Group/Get", _admin).body.Last(x => (string)Field(x, "name") == name), "id");
        }

        [Fact]
        public void GroupsNestByCodeBindDevicesKeepImagesAndDeleteWithTheirChildren()
        {
            // The random tag keeps group names unique in a database that other tests and runs
            // share.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The device ids are sorted so that ids[0] and ids[1] refer to the same devices
            // throughout the test.
            var ids = TestEnv.Gateway(TestEnv.NewImei(), (1, 1, 1), (1, 1, 2)).Values.OrderBy(x => x).ToArray();
            // A null parent and an empty parent are both expected to create top-level groups.
            string root = NewGroup(null, "A" + tag), other = NewGroup("", "B" + tag);
            string child = NewGroup(root, "A1" + tag), second = NewGroup(root, "A2" + tag), grandchild = NewGroup(child, "A11" + tag);
            string rootCode = (string)Field(Group(root), "code");
            // Top-level codes are consecutive numbers: if the root's code is "7", the next
            // top-level group gets "8".
            Assert.Equal(int.Parse(rootCode) + 1, int.Parse((string)Field(Group(other), "code")));
            // Child codes append a 1-based position to the parent's code: root "7" gives "7-1" at
            // level 1, then "7-2", and the first child of "7-1" gets "7-1-1".
            Assert.Equal((rootCode + "-1", 1), ((string)Field(Group(child), "code"), (int)Field(Group(child), "level")));
            Assert.Equal(rootCode + "-2", (string)Field(Group(second), "code"));
            Assert.Equal((rootCode + "-1-1", child), ((string)Field(Group(grandchild), "code"), (string)Field(Group(grandchild), "parentId")));
            // An unknown parent is refused.
            Assert.False(Ok(_api.Post("/api/Group/Save", new { ParentID = "missing", Name = "x" }, _admin).body));

            Assert.True(Ok(_api.Post("/api/Group/Rename", new { GroupID = root, Name = "Z" + tag }, _admin).body));
            Assert.Equal("Z" + tag, (string)Field(Group(root), "name"));
            Assert.False(Ok(_api.Post("/api/Group/Rename", new { GroupID = "missing", Name = "x" }, _admin).body));

            // One device is sent twice, together with an id that matches no device.
            var bound = _api.Post("/api/Group/Binding", new { GroupID = child, DevIDs = new[] { ids[0], ids[1], ids[0], "missing" } }, _admin).body;
            // Two names are expected, one for each distinct known device; the repeat and the
            // unknown id add nothing.
            Assert.Equal(2, Field(Field(bound, "result"), "devNames").Count());
            // Sending only a device that is already in the group returns no names.
            Assert.Empty(Field(Field(_api.Post("/api/Group/Binding", new { GroupID = child, DevIDs = new[] { ids[0] } }, _admin).body, "result"), "devNames"));
            Assert.True(Ok(_api.Post("/api/Group/Position", new { GroupID = child, DevID = ids[0], Position = "1,2,3" }, _admin).body));
            // Setting a position is refused in a group that the device is not bound to.
            Assert.False(Ok(_api.Post("/api/Group/Position", new { GroupID = other, DevID = ids[0], Position = "1,2,3" }, _admin).body));
            Assert.True(Ok(_api.Post("/api/Group/Unbinding", new { GroupID = child, DevIDs = new[] { ids[1] } }, _admin).body));
            using (var db = new AuxDataContext())
            {
                // After ids[1] is unbound, only ids[0] remains in the child group, with the
                // position stored above.
                Assert.Equal(new[] { (ids[0], "1,2,3") }, db.GroupDevices.Where(x => x.GroupId == child).Select(x => new { x.DevId, x.Position }).AsEnumerable().Select(x => (x.DevId, x.Position)));
            }

            // The image is a data URL, with its prefix and base64 part divided by a comma.
            string image = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Assert.True(Ok(_api.Post("/api/Group/SaveImgs", new { GroupId = child, Base64String = image }, _admin).body));
            // The second save replaces the first, so the read returns the later value.
            Assert.True(Ok(_api.Post("/api/Group/SaveImgs", new { GroupId = child, Base64String = image + "AAAA" }, _admin).body));
            Assert.Equal(image + "AAAA", (string)_api.Get("/api/Group/Imgs?groupID=" + child, _admin).body);
            // A value without a comma is refused.
            Assert.False(Ok(_api.Post("/api/Group/SaveImgs", new { GroupId = child, Base64String = "no comma" }, _admin).body));

            // Deleting the root is expected to remove its whole subtree, while the unknown id is
            // skipped.
            var deleted = _api.Post("/api/Group/Delete", new { GroupIDs = new[] { root, "missing" } }, _admin).body;
            // The result lists only the root's current name, once, and none of its descendants.
            Assert.Equal(new[] { "Z" + tag }, Field(deleted, "result").Select(x => (string)x));
            Assert.All(new[] { root, child, second, grandchild }, id => Assert.Null(Group(id)));
            Assert.NotNull(Group(other));
            // The deleted child's image now reads as an empty non-JSON body.
            Assert.Equal("", (string)_api.Get("/api/Group/Imgs?groupID=" + child, _admin).body);
            using (var db = new AuxDataContext())
            {
                // The deleted groups' device bindings are removed from the table as well.
                Assert.False(db.GroupDevices.Any(x => x.GroupId == child));
            }
        }

        [Fact]
        public void SchedulesKeepUtcTimesAndBindDevices()
        {
            // A role 2 owner; the schedules it saves belong to it, and the other users' calls
            // below are checked against that.
            var (ownerId, ownerCode) = User(2);
            string owner = _api.Token(ownerCode);
            var dev = TestEnv.Gateway(TestEnv.NewImei(), (1, 1, 1)).Values.Single();
            // Save without an Id creates a schedule and returns its new id in result, while Save
            // with an Id renames it.
            string id = (string)Field(_api.Post("/api/Schedule/Save", new { Name = "Office", Remark = "r" }, owner).body, "result");
            string adminOwn = (string)Field(_api.Post("/api/Schedule/Save", new { Name = "Admin's" }, _admin).body, "result");
            Assert.True(Ok(_api.Post("/api/Schedule/Save", new { Id = id, Name = "Office hours", Remark = "r" }, owner).body));

            // Each time carries its own UTC offset, and the server stores seconds from UTC
            // midnight together with the days shifted into UTC.
            Assert.True(Ok(_api.Post("/api/Schedule/SaveDetails", new[]
            {
                new { ScheduleId = id, Key = "switch", Value = "1", Status = "valid", Time = "08:30:00 GMT+0800", Days = "MON,WED", Type = "1" },
                new { ScheduleId = id, Key = "switch", Value = "0", Status = "valid", Time = "07:00 GMT+0800", Days = "MON", Type = "1" },
                new { ScheduleId = id, Key = "temp", Value = "26", Status = "valid", Time = "23:00:00 GMT-0200", Days = "SAT", Type = "1" },
            }, owner).body));
            using (var db = new AuxDataContext())
            {
                var details = db.ScheduleDetails.Where(x => x.ScheduleId == id).AsEnumerable().ToDictionary(x => x.Time, x => (x.TotalSeconds, x.Utcdays));
                // 08:30 at +08:00 is 00:30 UTC, which is 1800 seconds, still on the same day.
                Assert.Equal((1800, 10), details["08:30:00 GMT+0800"]);
                // 07:00 at +08:00 is 23:00 UTC on the day before, which is 82800 seconds, so
                // Monday moves back to Sunday.
                Assert.Equal((82800, 1), details["07:00 GMT+0800"]);
                // 23:00 at -02:00 is 01:00 UTC on the next day, which is 3600 seconds, so Saturday
                // moves forward to Sunday and expects the same day value as the line above.
                Assert.Equal((3600, 1), details["23:00:00 GMT-0200"]);
            }
            var view = _api.Get("/api/Schedule/Get?id=" + id, owner).body;
            Assert.Equal("Office hours", (string)Field(view, "name"));
            var detailIds = Values(Field(view, "details"), "id");
            Assert.Equal(3, detailIds.Length);
            // A second role 2 user who owns nothing used in this test.
            string stranger = _api.Token(User(2).code);
            Assert.False(Ok(_api.Post("/api/Schedule/Save", new { Id = id, Name = "Taken" }, stranger).body));
            // A refused Get gives an empty body rather than an error object.
            Assert.Equal("", (string)_api.Get("/api/Schedule/Get?id=" + id, stranger).body);
            // Even updating an existing detail by its id is refused for a user who does not own
            // the schedule.
            Assert.False(Ok(_api.Post("/api/Schedule/SaveDetails", new[] { new { Id = detailIds[0], ScheduleId = id, Key = "switch", Value = "0", Status = "valid", Time = "08:30", Days = "MON", Type = "1" } }, stranger).body));
            Assert.False(Ok(_api.Post("/api/Schedule/DeleteDetail", new { Type = "delete", DetailIds = new[] { detailIds[0] } }, stranger).body));
            Assert.False(Ok(_api.Post("/api/Schedule/Binding", new { ScheduleID = id, Type = "bind", DevIDs = new[] { dev } }, stranger).body));
            Assert.False(Ok(_api.Post("/api/Schedule/Delete", new { Type = "delete", ScheduleIds = new[] { id } }, stranger).body));

            Assert.True(Ok(_api.Post("/api/Schedule/Binding", new { ScheduleID = id, Type = "bind", DevIDs = new[] { dev } }, owner).body));
            // Binding an unknown device is refused.
            Assert.False(Ok(_api.Post("/api/Schedule/Binding", new { ScheduleID = id, Type = "bind", DevIDs = new[] { "missing" } }, owner).body));
            Assert.Equal(new[] { dev }, _api.Get("/api/Schedule/CurrentDevices?scheduleID=" + id, owner).body.Select(x => (string)x));
            Assert.True(Ok(_api.Post("/api/Schedule/DeleteDetail", new { Type = "delete", DetailIds = new[] { detailIds[0] } }, owner).body));
            // Deleting the same detail a second time fails because it is already gone.
            Assert.False(Ok(_api.Post("/api/Schedule/DeleteDetail", new { Type = "delete", DetailIds = new[] { detailIds[0] } }, owner).body));
            Assert.Equal(2, Field(_api.Get("/api/Schedule/Get?id=" + id, owner).body, "details").Count());

            // The owner lists only its own schedule, while the admin's list also includes
            // schedules owned by other users.
            Assert.Equal(new[] { id }, Values(_api.Get("/api/Schedule/List", owner).body, "id"));
            Assert.Contains(adminOwn, Values(_api.Get("/api/Schedule/List", _admin).body, "id"));
            Assert.Contains(id, Values(_api.Get("/api/Schedule/List", _admin).body, "id"));
            Assert.True(Ok(_api.Post("/api/Schedule/Delete", new { Type = "delete", ScheduleIds = new[] { id } }, owner).body));
            // Once the schedule is deleted, this call with a different Type fails too.
            Assert.False(Ok(_api.Post("/api/Schedule/Delete", new { Type = "remove", ScheduleIds = new[] { id } }, owner).body));
            Assert.Empty(_api.Get("/api/Schedule/List", owner).body);
            // After deletion, the schedule is reported as invalid straight from the database.
            Assert.False(MySqlHelper.CheckMsScheduleIsValid(id));
        }

        [Fact]
        public void CentralizedControlsAreSavedBoundAndActivated()
        {
            var (ownerId, ownerCode) = User(2);
            string owner = _api.Token(ownerCode);
            // The IMEI names both the gateway and the MQTT topic that its command frames arrive
            // on.
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            var dev = TestEnv.Gateway(imei, (1, 1, 1)).Values.Single();
            // Save follows the same create-or-update pattern as schedules.
            string id = (string)Field(_api.Post("/api/Centralized/Save", new { Name = "All off" }, owner).body, "result");
            string adminOwn = (string)Field(_api.Post("/api/Centralized/Save", new { Name = "Admin's" }, _admin).body, "result");
            Assert.True(Ok(_api.Post("/api/Centralized/SaveDetails", new[]
            {
                new { CentralizedId = id, Key = "switch", Value = "0", Status = "valid" },
                new { CentralizedId = id, Key = "mode", Value = "1", Status = "valid" },
            }, owner).body));
            var details = Field(_api.Get("/api/Centralized/Get?id=" + id, owner).body, "details");
            // Detail ids are assigned by the server, so the mode detail is found by its key.
            string modeId = (string)Field(details.Single(x => (string)Field(x, "key") == "mode"), "id");
            string stranger = _api.Token(User(2).code);
            Assert.False(Ok(_api.Post("/api/Centralized/Save", new { Id = id, Name = "Taken" }, stranger).body));
            Assert.Equal("", (string)_api.Get("/api/Centralized/Get?id=" + id, stranger).body);
            Assert.False(Ok(_api.Post("/api/Centralized/Delete", new { Type = "delete", CentralizedIds = new[] { id } }, stranger).body));
            // A detail sent with its Id is updated in place, including its status.
            Assert.True(Ok(_api.Post("/api/Centralized/SaveDetails", new[] { new { Id = modeId, CentralizedId = id, Key = "mode", Value = "2", Status = "invalid" } }, owner).body));
            Assert.Equal(("2", "invalid"), MySqlHelper.GetCentralized(id).CentralizedDetails.Where(x => x.Id == modeId).Select(x => (x.Value, x.Status)).Single());

            Assert.True(Ok(_api.Post("/api/Centralized/Binding", new { CentralizedID = id, Type = "bind", DevIDs = new[] { dev } }, owner).body));
            // Binding to an unknown control is refused.
            Assert.False(Ok(_api.Post("/api/Centralized/Binding", new { CentralizedID = "missing", Type = "bind", DevIDs = new[] { dev } }, owner).body));
            Assert.Equal(new[] { dev }, _api.Get("/api/Centralized/CurrentDevices?centralizedID=" + id, owner).body.Select(x => (string)x));

            // Subscribes as the gateway on its device topic and on every Active notification
            // before activating, so that nothing published during the call is missed.
            using (var gateway = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD", "/s2d/01_0012_01/" + imei, "/Centralized/Active/#").Result)
            {
                Assert.True(Ok(_api.Post("/api/Centralized/Active", new { Type = "active", CentralizedIds = new[] { id } }, owner).body));
                Assert.False(Ok(_api.Post("/api/Centralized/Active", new { Type = "active", CentralizedIds = new[] { "missing" } }, owner).body));
                // Waits until the command frame reaches the gateway's topic.
                Assert.True(TestEnv.WaitFor(() => gateway.On("/s2d/01_0012_01/" + imei).Any()));
                // Exactly one notification from the API's client is expected on the Active topic,
                // starting with the control id and "active"; the call for an unknown id adds none.
                Assert.StartsWith(id + ";active;", gateway.Received.Where(x => x.Topic.StartsWith("/Centralized/Active/WebApi-")).Select(x => Encoding.UTF8.GetString(x.Payload)).Single());
                byte[] frame = gateway.On("/s2d/01_0012_01/" + imei).Single();
                // The byte at offset 18 and the three bytes starting at offset 32 (19 + 13) are
                // compared with fixed expected values.
                Assert.Equal(new byte[] { 0x52, 0x00, 0x00, 0x00 }, new[] { frame[18] }.Concat(frame.Skip(19 + 13).Take(3)));
            }
            using (var db = new AuxDataContext())
            {
                // The activation is logged under the control's id, the owner's account and the
                // type "Centralized".
                Assert.True(db.ControlLogs.Any(x => x.Key == id && x.AccountId == ownerId && x.Type == "Centralized"));
            }

            Assert.True(Ok(_api.Post("/api/Centralized/DeleteDetail", new { Type = "delete", DetailIds = new[] { modeId } }, owner).body));
            // Deleting the same detail a second time fails.
            Assert.False(Ok(_api.Post("/api/Centralized/DeleteDetail", new { Type = "delete", DetailIds = new[] { modeId } }, owner).body));
            // Only the switch detail remains.
            Assert.Single(Field(_api.Get("/api/Centralized/Get?id=" + id, owner).body, "details"));
            Assert.Equal(new[] { id }, Values(_api.Get("/api/Centralized/List", owner).body, "id"));
            Assert.Contains(adminOwn, Values(_api.Get("/api/Centralized/List", _admin).body, "id"));
            Assert.True(Ok(_api.Post("/api/Centralized/Delete", new { Type = "delete", CentralizedIds = new[] { id } }, owner).body));
            Assert.Empty(_api.Get("/api/Centralized/List", owner).body);
        }
    }

    /// <summary>
    /// Its own host, since the stop message stops every API host that is running.
    /// </summary>
    [Collection("Central")]
    public class ApiStopTests
    {
        [Fact]
        public void StopMessageStopsTheHost()
        {
            // This host runs on its own port, and the using block disposes it even when an
            // assertion fails.
            using (var host = new ApiHost(5124))
            {
                Assert.False(host.Process.HasExited);
                // Looks for clients of the MQTT broker in the test process whose id starts with
                // "MilerelDataTest".
                Func<bool> connected = () => MQTT.MQTTServer.mqttServer.GetClientsAsync().Result.Any(c => c.Id.StartsWith("MilerelDataTest"));
                // Every such client is dropped, so the wait below has to see a connection made
                // after this point rather than an earlier one.
                foreach (var client in MQTT.MQTTServer.mqttServer.GetClientsAsync().Result.Where(c => c.Id.StartsWith("MilerelDataTest"))) client.DisconnectAsync(new MQTTnet.Server.MqttServerClientDisconnectOptions()).Wait();
                TestEnv.WaitFor(() => !connected(), 3000);
                Assert.True(TestEnv.WaitFor(connected, 15000));
                TestEnv.WaitFor(() => false, 1000);
                // Publishes the stop command through the test's MQTT client; every running API
                // host acts on it, which is why this test does not use the shared fixture.
                MQTT.MQTTClient.GetInstance("").Publish("/SystemCommand/Stop", "stop");
                // WaitForExit takes milliseconds, so the host must exit within 20 seconds.
                Assert.True(host.Process.WaitForExit(20000));
            }
        }
    }
}
