/*
 * Runs the API as a separate dotnet process on a loopback port and drives it over HTTP for the
 * tests. The constructor starts the process and blocks until an unauthenticated call is answered
 * with 401, so a host is ready to use once construction returns, and Dispose kills it. User
 * inserts an account row straight into the database, Token logs that account in through Login and
 * Post, and every call passes through Send, which parses JSON replies and wraps any other body as
 * a string value. Field, Ok and Values read those results without regard to the case of field
 * names.
 */
using MySql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Central.Tests
{
    /// <summary>
    /// The web API as the README starts it (its own program, on a loopback port), with helpers that
    /// call it as a browser does.
    /// </summary>
    public class ApiHost : IDisposable
    {
        public readonly Process Process;
        public readonly string Url;
        private readonly HttpClient _http = new HttpClient();

        public ApiHost() : this(5123) { }

        internal ApiHost(int port, string timeZone = null)
        {
            Url = "http://127.0.0.1:" + port;
            // The API's dll is expected next to the test assembly, and --urls binds it to the
            // given loopback address.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "CentralControlApi.dll") + " --urls " + Url)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // TZ sets the child's local time zone, which is how WestApiHost puts the server west
            // of UTC.
            if (timeZone != null) start.Environment["TZ"] = timeZone;
            Process = Process.Start(start);
            Process.OutputDataReceived += (s, e) => { };
            // Both redirected streams are read asynchronously so that the child never blocks on a
            // full output pipe.
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            // Connection errors during start-up count as not ready, and a 401 on the group list
            // shows the server is up with its token check in place.
            TestEnv.WaitFor(() =>
            {
                try { return _http.GetAsync(Url + "/api/Group/Get").Result.StatusCode == HttpStatusCode.Unauthorized; }
                catch (Exception) { return false; }
            }, 30000);
            // The condition is never true, so this waits out the whole 1500 timeout as a settling
            // pause.
            TestEnv.WaitFor(() => false, 1500);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not just the dotnet process.
            if (!Process.HasExited) Process.Kill(true);
        }

        /// <summary>
        /// Writes the account directly with status 1 and the password exactly as given, and returns
        /// its new id with the login code "u" plus that id; the name only records the role.
        /// </summary>
        public static (string id, string code) User(int role, string password = "pw", int webLogin = 1, string allocation = "", int charging = 0)
        {
            string id = MySqlHelper.GetGUID();
            TestEnv.Sql("INSERT INTO Users (Id, Code, Role, Password, Name, CreateTime, Status, WebLogin, Allocation, Charging) VALUES ({0}, {1}, {2}, {3}, {4}, NOW(), 1, {5}, {6}, {7})",
                id, "u" + id, role, password, "User " + role, webLogin, allocation, charging);
            return (id, "u" + id);
        }

        public JToken Login(string code, string password, string type = null)
        {
            return Post("/api/User/Login", new { UStr = code, MStr = password, Type = type }, null).body;
        }

        public string Token(string code, string password = "pw")
        {
            // Throws when the login fails, since result then holds an error string rather than an
            // object with a token.
            return (string)Field(Field(Login(code, password), "result"), "token");
        }

        public (HttpStatusCode status, JToken body, HttpResponseMessage response) Send(HttpMethod method, string path, object body, string token)
        {
            var request = new HttpRequestMessage(method, Url + path);
            // TryAddWithoutValidation lets tests send arbitrary strings as tokens.
            if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = _http.SendAsync(request).Result;
            string text = response.Content.ReadAsStringAsync().Result;
            // Only application/json replies are parsed, so any other body, including an empty one,
            // becomes a string JValue, which is how tests compare refused lookups with "".
            bool json = response.Content.Headers.ContentType?.MediaType == "application/json";
            return (response.StatusCode, json ? JToken.Parse(text) : new JValue(text), response);
        }

        public (HttpStatusCode status, JToken body) Get(string path, string token)
        {
            var r = Send(HttpMethod.Get, path, null, token);
            return (r.status, r.body);
        }

        public (HttpStatusCode status, JToken body) Post(string path, object body, string token)
        {
            var r = Send(HttpMethod.Post, path, body, token);
            return (r.status, r.body);
        }

        /// <summary>
        /// A result's field, whatever the case of its name.
        /// </summary>
        public static JToken Field(JToken token, string name)
        {
            // Throws when the token is not an object or has no property of that name.
            return ((JObject)token).Properties().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public static bool Ok(JToken result) => (bool)Field(result, "success");

        /// <summary>
        /// One field of every item of a list result.
        /// </summary>
        public static string[] Values(JToken list, string name) => list.Select(x => (string)Field(x, name)).ToArray();
    }

    /// <summary>
    /// The API on a server west of UTC, where a token's time stamp must still count from UTC.
    /// </summary>
    public class WestApiHost : ApiHost
    {
        /// <summary>
        /// It uses the same port as ApiHost, so both cannot run at once; their test classes share
        /// the "Central" collection, which xUnit runs one test at a time.
        /// </summary>
        public WestApiHost() : base(5123, "America/Los_Angeles") { }
    }
}
