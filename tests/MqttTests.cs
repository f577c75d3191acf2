/*
 * Runs clients against the MQTT broker singleton to check login, routing of topics to the server's
 * events, publishing between clients, and disconnection without a running UI thread.
 * TestEnv.Connect returns a disposable wrapper exposing the client, its connect result and the
 * messages it received per topic. Handlers attached to the singleton server are removed in
 * finally, because the server outlives each test.
 */
using MQTT;
using MQTT.Model;
using MQTTnet;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Central.Tests
{
    [Collection("Central")]
    public class MqttTests
    {
        [Fact]
        public void BrokerAcceptsOnlyAccountsFromTheUsersTable()
        {
            using (var client = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD").Result)
            {
                Assert.True(client.Client.IsConnected);
            }
            using (var wrong = TestEnv.Connect("YOUR_MQTT_USERNAME", "wrong").Result)
            {
                Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, wrong.Result.ResultCode);
                Assert.False(wrong.Client.IsConnected);
            }
            // An empty user name is refused with the same result code as a wrong password.
            using (var anonymous = TestEnv.Connect("", "YOUR_MQTT_PASSWORD").Result)
            {
                Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, anonymous.Result.ResultCode);
            }
        }

        [Fact]
        public void BrokerRoutesTopicsToItsEvents()
        {
            var messages = new ConcurrentQueue<MQTTMessageModel>();
            var apis = new ConcurrentQueue<MQTTApiModel>();
            var actives = new ConcurrentQueue<string>();
            // The broker raises its events on its own threads, so each handler collects into a
            // concurrent queue.
            EventHandler<MQTTMessageModel> onMessage = (s, e) => messages.Enqueue(e);
            EventHandler<MQTTApiModel> onApi = (s, e) => apis.Enqueue(e);
            EventHandler<string> onActive = (s, e) => actives.Enqueue(e);
            var server = MQTTServer.GetInstance();
            server.NewMQTTMessage += onMessage;
            server.NewMQTTApi += onApi;
            server.NewCentralizedActive += onActive;
            try
            {
                using (var client = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD").Result)
                {
                    // The d2s topic carries raw bytes, including 0xFF, which is not text; the last
                    // topic segment becomes the message's Imei.
                    client.Publish("/d2s/01_0012_01/861234", new byte[] { 1, 2, 0xFF });
                    // The Data/Reply and s2d topics are published too but raise none of the three
                    // events, which the single-item and count checks below confirm.
                    client.Publish("/Data/Reply/x", "reply");
                    client.Publish("/s2d/01_0012_01/861234", "down");
                    client.Publish("/Client/Control/x", "control");
                    client.Publish("/Schedule/Control/x", "schedule");
                    client.Publish("/Centralized/Control/x", "centralized");
                    client.Publish("/Client/Charge/x", "charge");
                    client.Publish("/Centralized/Active/x", "id;active;time");
                    // Waits for the four API events and the active event before disposing; the
                    // single device message is read afterwards with no wait of its own.
                    Assert.True(TestEnv.WaitFor(() => apis.Count >= 4 && actives.Count >= 1));
                }
                var message = messages.Single();
                Assert.Equal("861234", message.Imei);
                Assert.Equal(new byte[] { 1, 2, 0xFF }, message.Payload);
                // Client/Control, Schedule/Control, Centralized/Control and Client/Charge map to
                // types Control, Schedule, Centralized and Charge, in publish order.
                Assert.Equal(new[] { ("Control", "control"), ("Schedule", "schedule"), ("Centralized", "centralized"), ("Charge", "charge") },
                    apis.Select(x => (x.Type, x.Content)));
                // The active payload is passed on whole, as one unsplit string.
                Assert.Equal("id;active;time", actives.Single());
            }
            finally
            {
                server.NewMQTTMessage -= onMessage;
                server.NewMQTTApi -= onApi;
                server.NewCentralizedActive -= onActive;
            }
        }

        [Fact]
        public void ClientsPublishAndReceiveThroughTheBroker()
        {
            // The subscriber takes every topic under /Data/Reply.
            using (var subscriber = TestEnv.Connect("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD", "/Data/Reply/#").Result)
            {
                MQTTClient.GetInstance("").Publish("/Data/Reply/mqtt-test", "from the controller");
                Assert.True(TestEnv.WaitFor(() => subscriber.On("/Data/Reply/mqtt-test").Any()));
                Assert.Equal("from the controller", Encoding.UTF8.GetString(subscriber.On("/Data/Reply/mqtt-test")[0]));
            }

            // The CentralControlApi client raises ServerReply for messages it receives; the
            // handler records each one as topic=payload.
            var api = CentralControlApi.Client.MQTTClient.GetInstance();
            var replies = new ConcurrentQueue<string>();
            api.ServerReply += (s, e) => replies.Enqueue(e.ApplicationMessage.Topic + "=" + e.ApplicationMessage.ConvertPayloadToString());
            Assert.True(TestEnv.WaitFor(() => CentralControlApi.Client.MQTTClient.mqttClient?.IsConnected == true));
            System.Threading.Thread.Sleep(500);
            MQTTClient.GetInstance("").Publish("/SystemCommand/Stop", "stop");
            Assert.True(TestEnv.WaitFor(() => replies.Contains("/SystemCommand/Stop=stop")));
        }

        /// <summary>
        /// The window's Closed handler stops the server on the UI thread, and Stop waits for the
        /// client to clear: Disconnect must finish without that (here never running) thread.
        /// </summary>
        [Fact]
        public void ClientDisconnectDoesNotWaitForTheCallersThread()
        {
            // Installs a context whose Post drops every callback, so any work queued back to the
            // caller's context never runs.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            try
            {
                MQTTClient.GetInstance("").Disconnect();
                // Disconnect has to clear mqttClient within 3 seconds, even with that context in
                // place.
                Assert.True(TestEnv.WaitFor(() => MQTTClient.mqttClient == null, 3000));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                // Calling GetInstance again reconnects, and the wait of up to 15 seconds leaves a
                // connected client for later tests.
                MQTTClient.GetInstance("");
                TestEnv.WaitFor(() => MQTTClient.mqttClient?.IsConnected == true, 15000);
            }
        }

        private class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks are discarded rather than run, which stands in for a UI thread that is not
            /// processing its queue.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }
    }
}
