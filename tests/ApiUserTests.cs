/*
 * Tests login, the token check, user management, and the balance and consumption endpoints against
 * a host whose clock is west of UTC. Tokens come both from Login and from encrypting token fields
 * directly with AesLib, so the check can be tried with another address, old time stamps, each flag
 * value and a changed password. Accounts are inserted with ApiHost.User or created through the
 * API, and password changes are confirmed with MySqlHelper.LoginCheck.
 */
using AESCore;
using MySql;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using static Central.Tests.ApiHost;

namespace Central.Tests
{
    [Collection("Central")]
    public class ApiUserTests : IClassFixture<WestApiHost>
    {
        private readonly ApiHost _api;

        /// <summary>
        /// The WestApiHost fixture is shared by every test in the class.
        /// </summary>
        public ApiUserTests(WestApiHost api)
        {
            _api = api;
        }

        [Fact]
        public void LoginIssuesTokensAndTheFilterChecksThem()
        {
            var (id, code) = User(2);
            var (_, noWeb) = User(2, webLogin: 0);
            // Logs in to an existing "admin" account whose password is the MD5 of "admin".
            string token = _api.Token("admin", CentralControlApi.Helper.CommonHelper.MD5("admin"));
            Assert.Equal(HttpStatusCode.OK, _api.Get("/api/User/List", token).status);

            // A failed login returns an error code string in result instead of a token.
            Assert.Equal("500.incorrect_password", (string)Field(_api.Login(code, "wrong"), "result"));
            Assert.Equal("500.incorrect_username", (string)Field(_api.Login("nobody" + code, "pw"), "result"));
            // An account with WebLogin 0 is refused even with the right password.
            Assert.Equal("401.not_allowed", (string)Field(_api.Login(noWeb, "pw"), "result"));

            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("/api/User/List", null).status);
            // An arbitrary string that is not a token the API issued.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("/api/User/List", "bm90IGEgdG9rZW4=").status);
            // Unix seconds counted from UTC, which the host must read the same way despite its own
            // time zone.
            int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // A token's fields are the user id, password, address, time stamp and a flag; this one
            // has a non-loopback address and the disable flag, and is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("/api/User/List", AesLib.AESEncrypt(id + ";pw;10.1.2.3;" + now + ";disable")).status);

            // Three hours old, from the loopback address, with the enable flag.
            string expiredKeep = AesLib.AESEncrypt(id + ";pw;127.0.0.1;" + (now - 3 * 3600) + ";enable");
            var refreshed = _api.Send(HttpMethod.Get, "/api/User/List", null, expiredKeep);
            Assert.Equal(HttpStatusCode.OK, refreshed.status);
            // The old token is still accepted, and a new one is issued in an AuxToken cookie.
            Assert.Contains(refreshed.response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("AuxToken="));
            // A token of the same age with the disable flag is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("/api/User/List", AesLib.AESEncrypt(id + ";pw;127.0.0.1;" + (now - 3 * 3600) + ";disable")).status);
            TestEnv.Sql("UPDATE Users SET Password = 'changed' WHERE Id = {0}", id);
            // Once the stored password no longer matches, the same enable token gets 403 rather
            // than 401.
            Assert.Equal(HttpStatusCode.Forbidden, _api.Get("/api/User/List", expiredKeep).status);
        }

        [Fact]
        public void UsersAreCreatedListedEditedAndDeletedUnderTheirParent()
        {
            var (adminId, admin) = User(1);
            string adminToken = _api.Token(admin);
            // New returns the new user's id in result.
            var created = _api.Post("/api/User/New", new { Code = "p" + adminId, MStr = "pw", Name = "Parent", Role = 2, WebLogin = 1 }, adminToken).body;
            string parentId = (string)Field(created, "result");
            // Reusing a login code is refused.
            Assert.False(Ok(_api.Post("/api/User/New", new { Code = "p" + adminId, MStr = "x", Name = "Again", Role = 2 }, adminToken).body));

            string parentToken = _api.Token("p" + adminId);
            // The child is created by the parent and the other user by the admin, so the parent's
            // list then holds only the child.
            string childId = (string)Field(_api.Post("/api/User/New", new { Code = "c" + adminId, MStr = "pw", Name = "Child", Role = 0, WebLogin = 1 }, parentToken).body, "result");
            string otherId = (string)Field(_api.Post("/api/User/New", new { Code = "o" + adminId, MStr = "pw", Name = "Other", Role = 3 }, adminToken).body, "result");
            Assert.Equal(new[] { childId }, Values(_api.Get("/api/User/List", parentToken).body, "id"));
            var adminList = _api.Get("/api/User/List", adminToken).body;
            Assert.Contains(parentId, Values(adminList, "id"));
            Assert.Contains(childId, Values(adminList, "id"));
            // The child, created with role 0, is listed to the admin with role 99.
            Assert.Equal(99, (int)Field(adminList.First(x => (string)Field(x, "id") == childId), "role"));

            Assert.True(Ok(_api.Post("/api/User/Save", new { ID = childId, Name = "Renamed", Role = 1, Allocation = "all" }, parentToken).body));
            var child = _api.Get("/api/User/List", parentToken).body.Single();
            // The parent's save changes the name and allocation, while the role stays 99 despite
            // the Role sent.
            Assert.Equal(("Renamed", 99, "all"), ((string)Field(child, "name"), (int)Field(child, "role"), (string)Field(child, "allocation")));
            Assert.False(Ok(_api.Post("/api/User/Save", new { ID = "missing", Name = "x" }, parentToken).body));
            // The parent can't edit, change the password of, or delete a user it did not create.
            Assert.False(Ok(_api.Post("/api/User/Save", new { ID = otherId, Name = "Taken" }, parentToken).body));
            Assert.False(Ok(_api.Post("/api/User/MStrEdit", new { Type = "update", UID = otherId, MStr = "x" }, parentToken).body));
            Assert.False(Ok(_api.Post("/api/User/Delete", new { ID = otherId }, parentToken).body));
            Assert.True(Ok(_api.Post("/api/User/MStrEdit", new { Type = "update", UID = parentId, MStr = "pw" }, parentToken).body));

            // Reset sets the password to the MD5 of the login code, which LoginCheck confirms.
            Assert.True(Ok(_api.Post("/api/User/MStrEdit", new { Type = "reset", UID = childId }, parentToken).body));
            Assert.True(MySqlHelper.LoginCheck("c" + adminId, CentralControlApi.Helper.CommonHelper.MD5("c" + adminId)));
            Assert.True(Ok(_api.Post("/api/User/MStrEdit", new { Type = "update", UID = childId, MStr = "new" }, parentToken).body));
            Assert.True(MySqlHelper.LoginCheck("c" + adminId, "new"));

            Assert.True(Ok(_api.Post("/api/User/Delete", new { ID = childId }, parentToken).body));
            Assert.Empty(_api.Get("/api/User/List", parentToken).body);
            // A deleted account no longer passes LoginCheck.
            Assert.False(MySqlHelper.LoginCheck("c" + adminId, "new"));
            Assert.False(Ok(_api.Post("/api/User/Delete", new { ID = "missing" }, parentToken).body));
            Assert.DoesNotContain(otherId, Values(_api.Get("/api/User/List", parentToken).body, "id"));
        }

        [Fact]
        public void BalanceWarningFallsBackToTheDefaultAndConsumptionSumsTheUsersDevices()
        {
            var (adminId, admin) = User(1);
            string token = _api.Token(admin);
            var (tenant, _) = User(3);
            // A user with no value of its own gets the default of 100.
            Assert.Equal(100, (double)_api.Get("/api/User/BalanceWarn?id=" + tenant, token).body);
            // The id "default_balance" sets the fallback for users without their own value, and it
            // stays set in the database.
            Assert.True(Ok(_api.Post("/api/User/SetBalanceWarn", new { ID = "default_balance", Value = 50 }, token).body));
            Assert.Equal(50, (double)_api.Get("/api/User/BalanceWarn?id=" + tenant, token).body);
            _api.Post("/api/User/SetBalanceWarn", new { ID = tenant, Value = 20 }, token);
            // The second value replaces the first.
            _api.Post("/api/User/SetBalanceWarn", new { ID = tenant, Value = 30 }, token);
            Assert.Equal(30, (double)_api.Get("/api/User/BalanceWarn?id=" + tenant, token).body);

            var devices = TestEnv.Gateway(TestEnv.NewImei(), (1, 1, 1), (1, 1, 2), (1, 1, 3)).Values.OrderBy(x => x).ToList();
            // Only the first two devices are assigned to the tenant.
            foreach (string dev in devices.Take(2))
            {
                TestEnv.Sql("INSERT INTO UserDevices (Id, UserId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), tenant, dev);
            }
            var day = new DateTime(2023, 6, 10);
            // The reading of devices[1] two days later falls outside the queried day, and
            // devices[2] is not the tenant's.
            foreach (var (dev, time, value) in new[] { (devices[0], day, 1.5), (devices[1], day.AddHours(5), 2.0), (devices[1], day.AddDays(2), 4.0), (devices[2], day, 8.0) })
            {
                MySqlHelper.SaveLatestElect(dev, time, value);
            }
            // Only 1.5 from devices[0] and 2.0 from devices[1] count: 3.5, compared to 6 decimal
            // places.
            Assert.Equal(3.5, (double)_api.Get("/api/User/Consumption?id=" + tenant + "&st=2023-06-10&et=2023-06-11", token).body, 6);
            // An unknown user totals 0.
            Assert.Equal(0, (double)_api.Get("/api/User/Consumption?id=missing&st=2023-06-10&et=2023-06-11", token).body);
        }
    }
}
