/*
 * Keeps one MQTTnet connection to the local broker on port 1884 as a lazily created singleton, and
 * forwards each received message to ServerReply. Construction starts the connect without waiting
 * for it. Once connected, the client subscribes to /SystemCommand/Stop. After a drop it waits five
 * seconds, reconnects with the same options and subscribes again. Subscribe, Unsubscribe and both
 * Publish overloads trim the topic and do nothing when it is empty or the client is offline,
 * logging failures rather than throwing. Disconnect clears the client and the singleton, so the
 * next GetInstance opens a new connection.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;
using MQTTnet.Protocol;
using CentralControlApi.Helper;
using Microsoft.EntityFrameworkCore;
using MySql;
using MySql.Models;
using LogSaver;

namespace CentralControlApi.Client
{
    public class MQTTClient
    {
        /// <summary>
        /// Static and shared by all instances; assigned in ConnectMqttServerAsync and set to null
        /// by Disconnect, which the reconnect handler checks.
        /// </summary>
        public static IMqttClient mqttClient;
        /// <summary>
        /// Static, so the ID is fixed for the process lifetime; the five GUID characters make
        /// separate runs present different IDs to the broker.
        /// </summary>
        public static string CLIENTID = "MilerelDataTest_milerel@123_" + Guid.NewGuid().ToString().Substring(0, 5);//客户端名称

        private static MQTTClient _instance;

        private static readonly object _createLockObj = new object();

        public event EventHandler<MqttApplicationMessageReceivedEventArgs> ServerReply;

        /// <summary>
        /// 获取单例
        /// </summary>
        /// <returns></returns>
        public static MQTTClient GetInstance()
        {
            // Double-checked: the outer test skips the lock once the instance exists, and the
            // inner test stops two threads that both saw null from each building a client.
            if (_instance == null)
            {
                lock (_createLockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new MQTTClient();
                    }
                }
            }
            return _instance;
        }

        private bool initConnect()
        {
            try
            {
                // ConnectMqttServerAsync is async void, so this returns at its first await and
                // true is reported before the connection exists. Connect errors are logged inside
                // it and do not reach this catch.
                ConnectMqttServerAsync();
                return true;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        public MQTTClient()
        {
            initConnect();
        }

        private async void ConnectMqttServerAsync()
        {
            try
            {
                MqttClientFactory mf = new MqttClientFactory();
                mqttClient = mf.CreateMqttClient();
                var options = new MqttClientOptionsBuilder()
                                .WithTcpServer("127.0.0.1", 1884)//IP地址与端口
                                .WithCredentials("YOUR_MQTT_USERNAME", "YOUR_MQTT_PASSWORD")//用户名与密码
                                .WithClientId(CLIENTID)
                                .Build();
                // Each disconnect event makes one reconnect attempt after a 5-second pause, and a
                // failed attempt is swallowed by the empty catch.
                mqttClient.DisconnectedAsync += async e =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    try
                    {
                        // Disconnect nulls the field, so a deliberate shutdown that finishes
                        // within the delay is not reconnected.
                        if(mqttClient != null)
                        {
                            await mqttClient.ConnectAsync(options);
                            Subscribe("/SystemCommand/Stop");//重连后重新订阅
                        }
                    }
                    catch
                    {

                    }
                    return;
                };
                mqttClient.ApplicationMessageReceivedAsync += async e =>
                {
                    // Raised with this wrapper as sender, so subscribers need not hold the static
                    // client.
                    ServerReply?.Invoke(this, e);
                };
                // Subscribe runs only after the connect completes, because Subscribe does nothing
                // while IsConnected is false.
                await mqttClient.ConnectAsync(options);
                Subscribe("/SystemCommand/Stop");//订阅服务端配置修改指令
            }
            catch (System.Exception ex)
            {
                LogTxtSaver.GetInstance().Save("MQTT Connect Failed: " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// 订阅
        /// </summary>
        /// <param name="topicName"></param>
        public async void Subscribe(string topicName)
        {
            try
            {
                var topic = topicName.Trim();
                if (string.IsNullOrEmpty(topic))
                {
                    return;
                }

                // An offline client is skipped without a log entry, so a call made during the
                // connect or a reconnect delay has no effect.
                if (!mqttClient.IsConnected) return;

                await mqttClient.SubscribeAsync(new MqttTopicFilterBuilder().WithTopic(topic).Build());
            }
            catch (Exception ex)
            {
                LogTxtSaver.GetInstance().Save("MQTT Subscribe Failed: " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// 取消订阅
        /// </summary>
        /// <param name="topicName"></param>
        /// <returns></returns>
        public async void Unsubscribe(string topicName)
        {
            try
            {
                var topic = topicName.Trim();
                if (string.IsNullOrEmpty(topic))
                {
                    return;
                }

                if (!mqttClient.IsConnected) return;

                // Removes only this exact filter string; the reconnect handler still subscribes to
                // /SystemCommand/Stop even if it was removed here.
                await mqttClient.UnsubscribeAsync(topic);
            }
            catch (Exception ex)
            {
                LogTxtSaver.GetInstance().Save("MQTT Unsubscribe Failed: " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// 发布消息-字节形式
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="message"></param>
        public async void Publish(string topicName, Byte[] message, bool Retain = false)
        {
            try
            {
                var topic = topicName.Trim();
                if (string.IsNullOrEmpty(topic))
                {
                    return;
                }

                if (!mqttClient.IsConnected) return;
                // Every publish uses QoS 2 (ExactlyOnce); Retain asks the broker to keep this
                // message as the topic's last value for later subscribers.
                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(message)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                    .WithRetainFlag(Retain)
                    .Build();
                await mqttClient.PublishAsync(msg);
            }
            catch (Exception ex)
            {
                LogTxtSaver.GetInstance().Save("MQTT Publish Failed: " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// 发布消息-字符串形式
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="message"></param>
        public async void Publish(string topicName, string message, bool Retain = false)
        {
            try
            {
                var topic = topicName.Trim();
                if (string.IsNullOrEmpty(topic))
                {
                    return;
                }

                if (!mqttClient.IsConnected) return;
                // Same as the byte overload, except that MQTTnet encodes the string payload as
                // UTF-8.
                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(message)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                    .WithRetainFlag(Retain)
                    .Build();
                await mqttClient.PublishAsync(msg);
            }
            catch (Exception ex)
            {
                LogTxtSaver.GetInstance().Save("MQTT Publish Failed: " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// 关闭mqtt客户端
        /// </summary>
        public async void Disconnect()
        {
            await mqttClient.DisconnectAsync();
            mqttClient.Dispose();
            // Nulled after DisconnectAsync, so the old client's reconnect handler finds null after
            // its delay and stops.
            mqttClient = null;
            // Cleared under the creation lock, so GetInstance cannot hand out the torn-down
            // wrapper while this runs.
            lock (_createLockObj)
            {
                _instance = null;
            }
        }
    }
}
