/*
 * Starts one in-process server for the whole run and gives tests the means to drive it. The
 * fixture points the server at a test database, a billing folder and a key through environment
 * variables. It then waits until the broker on port 1884 accepts connections and the server's own
 * MQTT client is up. Helpers build gateway frames and status records in the byte layout the server
 * parses, write SQLite billing files, seed gateway and device rows, run raw SQL and poll for
 * conditions. They also connect MQTT clients that queue every message they receive for later
 * assertions.
 */
using CentralParse.Helper;
using Func;
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using MQTTnet.Protocol;
using MySql;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Central.Tests
{
    /// <summary>
    /// Binds TestEnv to the Central collection, so xUnit builds it once before that collection's
    /// first test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("Central")]
    public class CentralCollection : ICollectionFixture<TestEnv> { }

    /// <summary>
    /// One controller server side (broker on 1884, client, parser, cron and schedule) for the whole run,
    /// on the test database that scripts/mariadb.sh loads (README's test command).
    /// </summary>
    public class TestEnv : IDisposable
    {
        /// <summary>
        /// The process id keeps concurrent runs out of each other's billing folders.
        /// </summary>
        public static readonly string BillingFolder = Path.Combine(Path.GetTempPath(), "central-tests-db-" + Environment.ProcessId);
        /// <summary>
        /// Seven-byte platform address as 14 hex digits: the target of gateway frames and the
        /// source of the server's replies.
        /// </summary>
        public const string Platform = "01020304050607";

        public TestEnv()
        {
            // A connection string already set is kept; otherwise Replace switches the default one
            // to central_test, and it changes only the exact text database=central;.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CENTRAL_MYSQL")))
            {
                Environment.SetEnvironmentVariable("CENTRAL_MYSQL", AuxDataContext.DefaultConnection.Replace("database=central;", "database=central_test;"));
            }
            // Set before Start, so the server running in this process can read them.
            Environment.SetEnvironmentVariable("CENTRAL_BILLING_DB", BillingFolder);
            Environment.SetEnvironmentVariable("CENTRAL_AES_KEY", "central-tests-key");
            Directory.CreateDirectory(BillingFolder);
            ServerFunc.GetInstance().Start();
            // Waits first for the broker to accept a probe connection, counting any exception as
            // not ready, then for the server's own client; each wait stops after 15 seconds.
            WaitFor(() =>
            {
                try { using (var probe = Connect("<MQTT_USERNAME>", "<MQTT_PASSWORD>").Result) return probe.Client.IsConnected; }
                catch (Exception) { return false; }
            }, 15000);
            WaitFor(() => MQTT.MQTTClient.mqttClient?.IsConnected == true, 15000);
        }

        public void Dispose()
        {
            // Stops the server once the collection's last test has run.
            ServerFunc.GetInstance().Stop();
        }

        public static void Sql(string sql, params object[] values)
        {
            using (var db = new AuxDataContext())
            {
                // ExecuteSqlRaw turns {0}, {1} and so on into parameters filled from values, so
                // GUIDs and strings need no quoting in the SQL.
                db.Database.ExecuteSqlRaw(sql, values);
            }
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            // Polls every 100 ms until the condition holds or ms has passed; the check after the
            // deadline still counts a condition that turned true during the last sleep.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string NewImei()
        {
            // The upper bound of NextInt64 is exclusive, so the number always has 13 digits and
            // the IMEI 15 characters.
            return "86" + Random.Shared.NextInt64(1000000000000, 9999999999999).ToString();
        }

        /// <summary>
        /// A frame as a gateway sends it: 5A 5A, target and source (7 bytes each, reversed), 2-byte
        /// length of function code and data, the function code, the data, the CRC-8.
        /// </summary>
        public static byte[] Frame(string source, string target, byte func, params byte[] data)
        {
            var bytes = new List<byte> { 0x5A, 0x5A };
            bytes.AddRange(CommonHelper.HexStringToByteArray(target));
            bytes.AddRange(CommonHelper.HexStringToByteArray(source));
            // The length counts the function code plus the data, so two data bytes give 00 03.
            bytes.Add((byte)((data.Length + 1) >> 8));
            bytes.Add((byte)(data.Length + 1));
            bytes.Add(func);
            bytes.AddRange(data);
            // Reserves the last byte for the check value the helper sets on the array. With two
            // data bytes the frame is 22 bytes, and the function code sits at index 18.
            bytes.Add(0);
            byte[] frame = bytes.ToArray();
            CrcCheckHelper.SkipTwoByteCheckSelf(frame);
            return frame;
        }

        public static byte[] GatewayFrame(string imei, byte func, params byte[] data)
        {
            // Gateway frames go from the MAC derived from the IMEI to the platform address.
            return Frame(CommonHelper.ImeiToMac(imei), Platform, func, data);
        }

        /// <summary>
        /// A 30-byte 0x51 record for port/sys/unit (counted from 0).
        /// </summary>
        public static byte[] StatusRecord(int port, int sys, int unit, bool online, bool on, int mode, int set, short amb, byte err)
        {
            byte[] r = new byte[30];
            // Port takes the high nibble and sys the low one, so each must be below 16; port 1,
            // sys 2 gives 0x12.
            r[0] = (byte)((port << 4) | sys);
            r[1] = (byte)unit;
            // 0x80 marks offline and 0 online. Byte 3 always has bit 0 set and adds bit 1 when on.
            r[2] = (byte)(online ? 0x00 : 0x80);
            r[3] = (byte)(0x01 | (on ? 0x02 : 0));
            // Mode, set and ambient are big-endian pairs, so set 250 becomes 00 FA; every other
            // byte stays zero.
            r[8] = (byte)(mode >> 8); r[9] = (byte)mode;
            r[10] = (byte)(set >> 8); r[11] = (byte)set;
            r[17] = err;
            r[18] = (byte)(amb >> 8); r[19] = (byte)amb;
            return r;
        }

        /// <summary>
        /// Writes a gateway's billing record file for one month: IduElec rows (port, sys, unit from 0,
        /// cap, start, self, running, standby, error) and IduRunning rows (port, sys, unit from 0, time,
        /// power, mode, set, amb, fan, error).
        /// </summary>
        public static void WriteRecords(string imei, DateTime month, (int, int, int, int, DateTime, int, int, int, int)[] elecs,
            (int, int, int, DateTime, int, int, int, int, int, int)[] runnings)
        {
            string dir = Path.Combine(BillingFolder, imei);
            Directory.CreateDirectory(dir);
            // One file per gateway and month, named with yyyy.MM. Deleting it first means each
            // call starts from empty tables instead of adding rows.
            string file = Path.Combine(dir, "BILLINGRECORD_" + month.ToString("yyyy.MM") + ".DB");
            File.Delete(file);
            // Pooling=False closes the file at the end of the using block, so the server can open
            // it and a later call can delete it.
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE IduElec (PortNum INT, SystemNum INT, IndoorNum INT, MachID TEXT, IduCap INT, StartTime TEXT, EndTime TEXT, RunningElec INT, StandbyElec INT, ErrElec INT, SelfElec INT);" +
                    "CREATE TABLE IduRunning (PortNum INT, SystemNum INT, IndoorNum INT, MachID TEXT, Time TEXT, Power INT, Mode INT, SetTemp INT, AmbTemp INT, Fan INT, Heat INT, Pump INT, EXV INT, CommErr INT, IduErr INT);";
                command.ExecuteNonQuery();
                foreach (var e in elecs)
                {
                    // Each elec row ends five minutes after its start. The tuple order (self,
                    // running, standby, error) differs from the column order; the named parameters
                    // map each value to its column.
                    command.CommandText = "INSERT INTO IduElec VALUES ($p, $s, $u, 'M', $cap, $st, $et, $run, $stb, $err, $self)";
                    // One command serves every row, so the previous row's parameters are cleared
                    // first.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$p", e.Item1); command.Parameters.AddWithValue("$s", e.Item2);
                    command.Parameters.AddWithValue("$u", e.Item3); command.Parameters.AddWithValue("$cap", e.Item4);
                    command.Parameters.AddWithValue("$st", e.Item5.ToString("yyyy-MM-dd HH:mm:ss"));
                    command.Parameters.AddWithValue("$et", e.Item5.AddMinutes(5).ToString("yyyy-MM-dd HH:mm:ss"));
                    command.Parameters.AddWithValue("$self", e.Item6); command.Parameters.AddWithValue("$run", e.Item7);
                    command.Parameters.AddWithValue("$stb", e.Item8); command.Parameters.AddWithValue("$err", e.Item9);
                    command.ExecuteNonQuery();
                }
                foreach (var r in runnings)
                {
                    // Heat, Pump, EXV and CommErr are always 0, and MachID is always M.
                    command.CommandText = "INSERT INTO IduRunning VALUES ($p, $s, $u, 'M', $t, $pw, $m, $set, $amb, $fan, 0, 0, 0, 0, $err)";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$p", r.Item1); command.Parameters.AddWithValue("$s", r.Item2);
                    command.Parameters.AddWithValue("$u", r.Item3); command.Parameters.AddWithValue("$t", r.Item4.ToString("yyyy-MM-dd HH:mm:ss"));
                    command.Parameters.AddWithValue("$pw", r.Item5); command.Parameters.AddWithValue("$m", r.Item6);
                    command.Parameters.AddWithValue("$set", r.Item7); command.Parameters.AddWithValue("$amb", r.Item8);
                    command.Parameters.AddWithValue("$fan", r.Item9); command.Parameters.AddWithValue("$err", r.Item10);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A gateway with devices at the given port-sys-unit numbers (from 1); gives their ids by code.
        /// </summary>
        public static Dictionary<string, string> Gateway(string imei, params (int, int, int)[] units)
        {
            string mac = CommonHelper.ImeiToMac(imei);
            // Saves the IMEI-to-MAC link, then one device per unit with code mac-port-sys-unit;
            // (1, 1, 1) gives mac-1-1-1.
            MySqlHelper.SaveGPRS(imei, mac, null);
            foreach (var u in units)
            {
                MySqlHelper.SaveDevices(mac + "-" + u.Item1 + "-" + u.Item2 + "-" + u.Item3, mac, u.Item1, u.Item2, u.Item3);
            }
            // Reads back every device of the IMEI, including any saved earlier, keyed by code; a
            // duplicate code makes ToDictionary throw.
            return MySqlHelper.GetDevicesByImei(imei).ToDictionary(x => x.DevCode, x => x.DevId);
        }

        public static async Task<TestClient> Connect(string user, string password, params string[] topics)
        {
            // A new client per call with a fresh client id, since a broker drops the earlier
            // session when another client connects with the same id.
            var client = new TestClient(new MqttClientFactory().CreateMqttClient());
            client.Result = await client.Client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1884)
                .WithCredentials(user, password).WithClientId("test_" + Guid.NewGuid().ToString("N")).Build());
            foreach (string topic in topics)
            {
                // Each subscription is awaited at QoS 1 before the client is returned.
                await client.Client.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topic).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build());
            }
            return client;
        }
    }

    /// <summary>
    /// A test's own MQTT client (a gateway or an app) that keeps what it receives.
    /// </summary>
    public class TestClient : IDisposable
    {
        public readonly IMqttClient Client;
        public MqttClientConnectResult Result;
        public readonly ConcurrentQueue<(string Topic, byte[] Payload)> Received = new ConcurrentQueue<(string, byte[])>();

        public TestClient(IMqttClient client)
        {
            Client = client;
            // The handler is attached before ConnectAsync runs, so no delivered message is lost;
            // each payload is copied into its own array as it is queued.
            Client.ApplicationMessageReceivedAsync += e =>
            {
                Received.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
        }

        public void Publish(string topic, byte[] payload)
        {
            // Blocks until the broker acknowledges the QoS 1 publish.
            Client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build()).Wait();
        }

        public void Publish(string topic, string payload)
        {
            Publish(topic, System.Text.Encoding.UTF8.GetBytes(payload));
        }

        public List<byte[]> On(string topic)
        {
            // Matches the exact topic, not MQTT wildcards. It returns a snapshot in arrival order,
            // so callers poll again to see later messages.
            return Received.Where(x => x.Topic == topic).Select(x => x.Payload).ToList();
        }

        public void Dispose()
        {
            // Disconnects only while connected, then disposes the client.
            if (Client.IsConnected) Client.DisconnectAsync().Wait();
            Client.Dispose();
        }
    }
}
