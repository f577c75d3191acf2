/*
 * Connects this process to an MQTT broker as a client and offers subscribe, unsubscribe and
 * publish calls over one shared connection. GetInstance creates the single MQTTClient. Its
 * constructor starts connecting and stores the MQTTnet client in the static mqttClient field
 * before the first await, so the field is already set when GetInstance returns, even though the
 * connection may still be pending. Subscribe, Unsubscribe and Publish return quietly while that
 * client is not connected, and they log any exception instead of throwing it.
 */
using System;
using MQTTnet;
using MQTTnet.Protocol;
using LogSaver;
using System.Threading.Tasks;

namespace MQTT
{
    public class MQTTClient
    {
        private static readonly object _createLockObj = new object();
        private static MQTTClient _instance;
        public static IMqttClient mqttClient;

        /// <summary>
        /// Only the call that creates the instance uses ip; later calls ignore it. The second null
        /// check inside the lock stops two threads that both saw null from each building a client.
        /// </summary>
        public static MQTTClient GetInstance(string ip = "")
        {
            if (_instance == null)
            {
                lock (_createLockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new MQTTClient(ip);
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// ConnectMqttServerAsync is async void and catches its own errors, so this returns true as
        /// soon as the attempt starts, not when it succeeds.
        /// </summary>
        private bool initConnect(string ip)
        {
            try
            {
                ConnectMqttServerAsync(ip);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public MQTTClient(string ip)
        {
            initConnect(ip);
        }

        private async void ConnectMqttServerAsync(string ip)
        {
            try
            {
                if (ip == "")
                {
                    ip = "127.0.0.1";
                }
                var factory = new MqttClientFactory();
                mqttClient = factory.CreateMqttClient();
                // The client id ends with the first five characters of a new GUID, so each
                // instance normally presents a different id to the broker.
                var options = new MqttClientOptionsBuilder()
                                .WithTcpServer(ip, 1884)
                                .WithCredentials("<MQTT_USERNAME>", "<MQTT_PASSWORD>")
                                .WithClientId("AuxDataTest_aux@123_" + Guid.NewGuid().ToString().Substring(0, 5))
                                .Build();
                // After any disconnect, this handler waits five seconds and retries with the same
                // options; a failed retry is swallowed. Once Disconnect has set mqttClient to
                // null, the check stops it from reconnecting.
                mqttClient.DisconnectedAsync +=
                        async (e) =>
                         {
                             await Task.Delay(TimeSpan.FromSeconds(5));
                             try
                             {
                                 if (mqttClient != null)
                                 {
                                     await mqttClient.ConnectAsync(options);
                                 }
                             }
                             catch (Exception ex)
                             {

                             }
                         };
                // If this first connect fails, the failure is only logged and mqttClient stays set
                // but not connected.
                await mqttClient.ConnectAsync(options);
            }
            catch (Exception e)
            {
                LogTxtSaver.GetInstance().Save("MQTT Connect Failed: " + e.Message, DateTime.Now);
            }
        }

        public async void Subscribe(string topicName)
        {
            try
            {
                // A null topicName throws here and the catch logs it; a blank topic returns early.
                var s_topic = topicName.Trim();
                if (string.IsNullOrEmpty(s_topic))
                { return; }

                // A call made before the connection completes, or during a reconnect delay, does
                // nothing and is not queued.
                if (mqttClient.IsConnected == false)
                { return; }

                await mqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(s_topic).Build());
            }
            catch (Exception e)
            {
                LogTxtSaver.GetInstance().Save("MQTT Subscribe Failed: " + e.Message, DateTime.Now);
            }
        }

        public async void Unsubscribe(string topicName)
        {
            try
            {
                var s_topic = topicName.Trim();
                if (string.IsNullOrEmpty(s_topic))
                { return; }

                if (mqttClient.IsConnected == false)
                { return; }

                await mqttClient.UnsubscribeAsync(s_topic);
            }
            catch (Exception e)
            {
                LogTxtSaver.GetInstance().Save("MQTT Unsubscribe Failed: " + e.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// Both overloads publish at QoS 2 (exactly once); Retain asks the broker to keep this
        /// message as the topic's last value.
        /// </summary>
        public async void Publish(string topicName, byte[] message, bool Retain = false)
        {
            try
            {
                var s_topic = topicName.Trim();
                if (string.IsNullOrEmpty(s_topic))
                { return; }

                if (mqttClient.IsConnected == false)
                { return; }

                var applicationMessage = new MqttApplicationMessageBuilder()
                     .WithTopic(s_topic)
                     .WithPayload(message)
                     .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                     .WithRetainFlag(Retain)
                     .Build();

                await mqttClient.PublishAsync(applicationMessage);
            }
            catch (Exception e)
            {
                LogTxtSaver.GetInstance().Save("MQTT Publish Failed: " + e.Message, DateTime.Now);
            }
        }

        public async void Publish(string topicName, string message, bool Retain = false)
        {
            try
            {
                var s_topic = topicName.Trim();
                if (string.IsNullOrEmpty(s_topic))
                { return; }

                if (mqttClient.IsConnected == false)
                { return; }

                var applicationMessage = new MqttApplicationMessageBuilder()
                     .WithTopic(s_topic)
                     .WithPayload(message)
                     .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                     .WithRetainFlag(Retain)
                     .Build();

                await mqttClient.PublishAsync(applicationMessage);
            }
            catch (Exception e)
            {
                LogTxtSaver.GetInstance().Save("MQTT Publish Failed: " + e.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// Clearing _instance lets the next GetInstance build a fresh client and connection.
        /// The rest runs off the caller's thread, so a caller waiting for mqttClient to clear
        /// (ServerFunc.Stop on the window's thread) does not wait on itself.
        /// </summary>
        public async void Disconnect()
        {
            await mqttClient.DisconnectAsync().ConfigureAwait(false);
            mqttClient.Dispose();
            // The pending reconnect handler checks this field, so clearing it stops that handler
            // from reconnecting.
            mqttClient = null;
            lock (_createLockObj)
            {
                _instance = null;
            }
        }
    }
}
